/*
 * Turns the duel simulation's events, the game flow's state changes and each frame's aircraft
 * state into sound: one-shots for guns, hits and explosions, looping sources whose volume follows
 * speed, fire, stall and weather, two crossfading music sources and a read-aloud voice. Awake
 * builds one child AudioSource per channel plus three EngineSynth voices. Start subscribes to
 * GameFlow, whose events then drive OnState, OnSimEvent and OnStep. Update recomputes every
 * volume, pitch and filter each frame from the settings and from smoothed duck and fade levels.
 * Voice 0 plays the player's engine; voices 1 and 2 follow enemy aircraft picked by EngineEars and
 * fade out before moving to another one.
 */
using System;
using System.Collections.Generic;
using Barnstormer.Flight;
using UnityEngine;

namespace Barnstormer.Game
{
    /// <summary>Sound design: every shot and every hit is heard, the engines follow their aircraft, the wind in the wires
    /// tells you when to ease off, and the letters are read aloud.</summary>
    public sealed class AudioDirector : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this object, so
        /// destroying an older director does not null a newer one.
        /// </summary>
        public static AudioDirector Instance { get; private set; }
        /// <summary>Tests and the headless mode must not play into a machine whose output is still live.</summary>
        public static bool ForceMute;

        /// <summary>
        /// An unassigned clip is skipped: Shot and PlaySting return on null, Loop leaves its source
        /// stopped, and Pick returns null for a null or empty array.
        /// </summary>
        [Header("One-shots")]
        public AudioClip[] gunVickers, gunSpandau;
        public AudioClip[] hitCanvas, hitWood, hitMetal;
        public AudioClip bulletPass;
        public AudioClip gunJam;
        public AudioClip gunClear;
        public AudioClip explosionAir, explosionGround, flakBurst, artilleryDistant;
        public AudioClip engineCut, engineCatch;
        public AudioClip uiClick, uiConfirm;

        [Header("Loops")]
        public AudioClip stallBuffet;
        public AudioClip windLoop, wireHowlLoop, fireLoop, ambienceLoop;

        [Header("Weather")]
        public AudioClip rainLoop;
        public AudioClip gustLoop;
        public AudioClip[] thunder;

        [Header("Music")]
        public AudioClip musicMenu, musicDuel;
        public AudioClip stingVictory, stingDefeat;

        /// <summary>
        /// With no rig, Pan gives the centre, Presence gives 1 and distant enemy engines are not
        /// quietened.
        /// </summary>
        public DuelCameraRig rig;
        public EffectsDirector effects;

        /// <summary>
        /// _musicA plays unfiltered menu music and _musicB the duel music through the low-pass
        /// filter; _activeMusic is whichever PlayMusic started last, and _musicFade crossfades it
        /// against the other.
        /// </summary>
        AudioSource _musicA, _musicB, _sting;
        AudioSource _wind, _wire, _fire, _buffet, _ambience;
        AudioSource _ui;
        AudioSource _gunsPlayer, _gunsEnemy, _hits, _world, _rain, _gust, _thunder;
        AudioSource _voice;
        /// <summary>
        /// Non-null exactly while a reading is under way; Update uses it to duck the music and
        /// WatchForClicks to suspend listening.
        /// </summary>
        AudioClip _voiceClip;
        /// <summary>
        /// Unscaled time after which Update ends the reading, even if the source has not reported
        /// stopping.
        /// </summary>
        float _voiceEnds;
        /// <summary>
        /// The flow state the reading started in; OnState stops the reading on a change to any
        /// other state.
        /// </summary>
        FlowState _readingState;
        float _voiceDuck = 1f;
        /// <summary>
        /// Seconds between Read being called and the voice starting.
        /// </summary>
        public const float VoiceDelay = 1.2f;
        public const float MusicUnderVoice = 0.30f;
        // The two enemy engine voices, each kept on one aircraft until it has gone quiet (see EngineEars).
        readonly AircraftView[] _heard = new AircraftView[3];
        /// <summary>
        /// _waiting[k] records the aircraft voice k is fading out to reach. Index 0 of both arrays
        /// is never used, because the player's voice takes its view straight from playerView.
        /// </summary>
        readonly AircraftView[] _waiting = new AircraftView[3];
        /// <summary>
        /// One distance per view to the player, reused every frame; when there are more views than
        /// slots it is replaced by an array twice the view count, so it is not reallocated each
        /// frame.
        /// </summary>
        float[] _distances = new float[16];
        /// <summary>
        /// Multipliers between 0 and 1 that Update moves toward their targets a little each frame;
        /// only PlayMusic (fade to 0) and PlaySting (duck to 0.2) set them outright.
        /// </summary>
        float _musicFade = 1f, _stingDuck = 1f, _gustSwell, _pauseDuck = 1f;
        AudioLowPassFilter _musicFilter;
        EngineSynth[] _engines;
        /// <summary>
        /// Unpaused seconds spent in Duel since the last reset; ReportFlightSound logs nothing for
        /// flights under 20 s.
        /// </summary>
        float _flightClock;
        /// <summary>
        /// Counts only moves from one aircraft to another, not a voice picking up its first
        /// aircraft or dropping to none.
        /// </summary>
        public int EngineSwitches { get; private set; }
        AudioSource _activeMusic;
        public float FlightSounds => _flightSounds;
        /// <summary>
        /// 0 to 1 fade for all flight sound, moving at 2 per second, so a full rise or fall takes
        /// half a second.
        /// </summary>
        float _flightSounds;
        /// <summary>
        /// Limits near-miss cracks to one per 0.16 s.
        /// </summary>
        float _passCooldown;

        /// <summary>
        /// Last frame's clearing state, so the clearing clack plays only on the frame clearing
        /// begins.
        /// </summary>
        bool _playerWasClearing;

        // ------------------------------------------------------------------ Lifecycle

        void Awake()
        {
            // Set first so other objects can find the director as soon as it wakes.
            Instance = this;
            // Every source starts at volume 0; Update gives each its real volume on the first
            // frame.
            _musicA = Source("MusicA", loop: true);
            _musicB = Source("MusicB", loop: true);
            // Only _musicB gets the filter, so only the duel music is muffled; 22000 Hz leaves it
            // open until Update starts pulling the cutoff down.
            _musicFilter = _musicB.gameObject.AddComponent<AudioLowPassFilter>();
            _musicFilter.cutoffFrequency = 22000f;
            _sting = Source("Sting", loop: false);
            // Each loop starts playing now at zero volume and keeps running; Update only changes
            // its volume and pitch, so a loop never restarts from its beginning.
            _wind = Loop("Wind", windLoop);
            _wire = Loop("WireHowl", wireHowlLoop);
            _fire = Loop("Fire", fireLoop);
            _buffet = Loop("Buffet", stallBuffet);
            _ambience = Loop("Ambience", ambienceLoop);
            _ui = Source("UI", loop: false);
            // Lets UI clicks sound while AudioListener.pause is set.
            _ui.ignoreListenerPause = true;
            _gunsPlayer = Source("GunsPlayer", loop: false);
            _gunsEnemy = Source("GunsEnemy", loop: false);
            _hits = Source("Hits", loop: false);
            _world = Source("World", loop: false);
            _rain = Loop("Rain", rainLoop);
            _gust = Loop("Gust", gustLoop);
            _thunder = Source("Thunder", loop: false);
            _voice = Source("Voice", loop: false);

            // A MenuRecord clip found in Resources replaces the menu music assigned in the
            // inspector.
            var record = Resources.Load<AudioClip>("Music/MenuRecord");
            if (record != null) musicMenu = record;

            // Voice 0 is the player's engine, 1 and 2 the enemies'; each gets its own child object
            // with an AudioSource added before its EngineSynth.
            _engines = new EngineSynth[3];
            for (int i = 0; i < 3; i++)
            {
                var go = new GameObject(i == 0 ? "EnginePlayer" : i == 1 ? "EngineEnemy" : "EngineEnemy2");
                go.transform.SetParent(transform, false);
                go.AddComponent<AudioSource>();
                _engines[i] = go.AddComponent<EngineSynth>();
            }
        }

        /// <summary>
        /// 2D source parented to the director; the loop flag decides whether it can hold a loop or
        /// only plays one-shots.
        /// </summary>
        AudioSource Source(string name, bool loop)
        {
            var go = new GameObject("Audio_" + name);
            go.transform.SetParent(transform, false);
            var s = go.AddComponent<AudioSource>();
            s.playOnAwake = false; s.loop = loop;
            s.spatialBlend = 0f;           // everything is mixed by pan, not placed in 3D space
            s.volume = 0f;
            return s;
        }

        AudioSource Loop(string name, AudioClip clip)
        {
            var s = Source(name, true);
            s.clip = clip;
            s.volume = 0f;
            if (clip != null) s.Play();
            return s;
        }

        void Start()
        {
            // Without a GameFlow nothing is subscribed, and Update still runs its settings and
            // music part but returns before any flight sound.
            var flow = GameFlow.Instance;
            if (flow != null)
            {
                flow.SimEventRaised += OnSimEvent;
                flow.StateChanged += OnState;
                flow.Stepped += OnStep;
                // Passing Boot as the previous state brings music, reading and timing into line
                // with whatever state the flow is already in.
                OnState(FlowState.Boot, flow.State);
            }
            if (effects != null)
                effects.ArtilleryFired += _onArtillery = p => StartCoroutine(DelayedArtillery(p));
            var ear = FindAnyObjectByType<AudioListener>();
            // A MixWatch is added to the listener's object only if it has none, so there is one
            // click counter.
            if (ear != null && ear.GetComponent<MixWatch>() == null) ear.gameObject.AddComponent<MixWatch>();
        }

        Action<Vector3> _onArtillery;
        /// <summary>
        /// Removes every handler Start added so the flow and effects objects do not call into a
        /// destroyed director.
        /// </summary>
        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            var flow = GameFlow.Instance;
            if (flow != null) { flow.SimEventRaised -= OnSimEvent; flow.StateChanged -= OnState; flow.Stepped -= OnStep; }
            if (effects != null) effects.ArtilleryFired -= _onArtillery;
        }

        // ------------------------------------------------------------------ Music and mode transitions

        void OnState(FlowState from, FlowState to)
        {
            var flow = GameFlow.Instance;
            // A reading belongs to the state it started in; any other state ends it.
            if (to != _readingState) StopReading();

            // Moving between Duel and DuelEnd keeps the flight going; only leaving that pair for
            // another state logs it.
            if ((from == FlowState.Duel || from == FlowState.DuelEnd) && to != FlowState.Duel && to != FlowState.DuelEnd)
                ReportFlightSound();

            // Timing starts fresh when a flight begins: on entering DuelIntro, or on entering Duel
            // directly; coming from DuelIntro it has already been reset.
            if (to == FlowState.DuelIntro || (to == FlowState.Duel && from != FlowState.DuelIntro))
            { EngineSynth.ResetTiming(); _flightClock = 0f; EngineSwitches = 0; }

            switch (to)
            {
                case FlowState.Title:
                    PlayMusic(musicMenu, false);
                    break;
                case FlowState.DuelIntro:
                    PlayMusic(musicDuel, true);
                    break;
                case FlowState.Briefing:
                case FlowState.Letter:
                    PlayMusic(musicMenu, false);
                    break;
                case FlowState.Duel:
                    // After DuelIntro the duel music is already playing, so it is not restarted.
                    if (from != FlowState.DuelIntro)
                        PlayMusic(musicDuel, true);
                    break;
                case FlowState.DuelResult:
                    // Victory only on PlayerWon; every other outcome gets the defeat sting.
                    PlaySting(flow.LastOutcome == DuelOutcome.PlayerWon ? stingVictory : stingDefeat);
                    break;
                case FlowState.RunResult:
                    PlayMusic(musicMenu, false);
                    break;
                case FlowState.DuelEnd:
                case FlowState.Loading:
                    // the song that is playing keeps running
                    break;
            }
        }

        void PlayMusic(AudioClip clip, bool filtered)
        {
            if (clip == null) return;
            // Menu music plays unfiltered, duel music through the filter.
            var target = filtered ? _musicB : _musicA;
            // The same clip already playing on the active source is left running, so moving
            // between menu states does not restart the track.
            if (_activeMusic == target && target.clip == clip && target.isPlaying) return;
            target.clip = clip;
            // If the new clip goes on the already active source, the old clip is cut off and the
            // new one fades in from silence; otherwise Update fades the old source out over the
            // same 1.5 s.
            target.time = 0f;
            target.Play();
            _activeMusic = target;
            _musicFade = 0f;
        }

        void PlaySting(AudioClip clip)
        {
            if (clip == null) return;
            // Update holds the duck at 0.2 while the sting plays, then raises it at 0.6 per
            // second, so the music is back to full about 1.3 s after the sting ends.
            _sting.clip = clip; _sting.Play();
            // Music ducks for the stinger and comes back once it has finished
            _stingDuck = 0.2f;
        }

        void ReportFlightSound()
        {
            // Flights under 20 s are dropped without a log, but the counters still reset so they
            // don't spill into the next flight.
            if (_flightClock < 20f) { EngineSynth.ResetTiming(); _flightClock = 0f; return; }
            // The buffer length is dspBufferSize samples at the output rate, for example 1024
            // samples at 48000 Hz is about 21.3 ms, giving the late-callback wait something to
            // compare with.
            Debug.Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "[Barnstormer] Sound in the last flight ({0:F0} s): {1} late audio callbacks, longest wait {2:F1} ms (one buffer is {3:F1} ms), engine voices changed aircraft {4} times",
                _flightClock, EngineSynth.LateCallbacks, EngineSynth.WorstGapMs,
                1000f * AudioSettings.GetConfiguration().dspBufferSize / AudioSettings.outputSampleRate, EngineSwitches));
            EngineSynth.ResetTiming();
            _flightClock = 0f;
            EngineSwitches = 0;
        }

        void OnApplicationQuit()
        {
            // Logs a flight still under way when the game quits, then the click total.
            ReportFlightSound();
            Debug.Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "[Barnstormer] Clicks in the game's own sound while it was music alone: {0} in {1:F0} s of listening (a click heard there and not counted came from outside the game)",
                MixWatch.Clicks, _listened));
        }

        // ------------------------------------------------------------------ Where things are

        float Pan(Vector3 world)
        {
            // No rig means no picture to place things in, so everything sits in the centre.
            if (rig == null) return 0f;
            // Pan by where the thing is across the picture: half a visible width either way is full pan.
            var across = Vector3.Dot(world - rig.Focus, rig.Right);
            // Scaling by 0.75 keeps even the edge of the picture off full left or right. With a
            // visible width of 200, a thing 50 to the right of the focus reads 50 / 100 = 0.5,
            // giving a pan of 0.375.
            return Mathf.Clamp(across / (0.5f * rig.VisibleWidth), -1f, 1f) * 0.75f;
        }

        /// <summary>A wide camera view makes everything a little quieter.</summary>
        float Presence
        {
            get
            {
                if (rig == null) return 1f;
                // Widths up to 60 give 1 and widths of 450 or more give 0.5; a width of 255 is
                // halfway and gives 0.75.
                return Mathf.Lerp(1f, 0.5f, Mathf.InverseLerp(60f, 450f, rig.VisibleWidth));
            }
        }

        static AudioClip Pick(AudioClip[] set)
        {
            if (set == null || set.Length == 0) return null;
            // Random.Range with integer bounds excludes the upper one, so any index from 0 to
            // Length - 1 can come up.
            return set[UnityEngine.Random.Range(0, set.Length)];
        }

        void Shot(AudioSource src, AudioClip clip, float pan, float volume, float pitchJitter = 0.06f)
        {
            // Pan and pitch are set on the shared source just before each one-shot, so each shot
            // takes the values current when it starts.
            if (clip == null) return;
            // PlayOneShot spawns a new voice each time, so heavy fire doesn't cut off
            src.panStereo = pan;
            // At time scale 1 there is no slowdown. At 0.3 or below it drops to 0.6. Time scales
            // below 0.3 fall outside InverseLerp's range and read as 0.
            src.pitch = (1f + UnityEngine.Random.Range(-pitchJitter, pitchJitter)) * Mathf.Lerp(0.6f, 1f, Mathf.InverseLerp(0.3f, 1f, Time.timeScale));
            // For example, a time scale of 0.65 is halfway through the range and multiplies pitch
            // by 0.8.
            src.PlayOneShot(clip, volume);
        }

        // ------------------------------------------------------------------ Sim events

        void OnSimEvent(SimEvent e)
        {
            var flow = GameFlow.Instance;
            bool mine = e.aircraftId == 0;              // aircraft 0 is always the player
            var where = AircraftView.ToUnity(e.pos);
            // Pan and presence are computed once per event and shared by every case below.
            float pan = Pan(where);
            float pres = Presence;

            switch (e.type)
            {
                case SimEventType.Fired:
                    // The gun family is told from the guns' name: a name starting with Vickers
                    // gets the Vickers clips, anything else the Spandau clips.
                    bool vickers = flow.Sim.Get(e.aircraftId).spec.guns.name.StartsWith("Vickers");
                    // The player's guns are louder (0.75) than an enemy's (0.55), both scaled by
                    // presence.
                    Shot(mine ? _gunsPlayer : _gunsEnemy, Pick(vickers ? gunVickers : gunSpandau), pan, (mine ? 0.75f : 0.55f) * pres);
                    break;
                case SimEventType.GunnerFired:
                    // Gunners' fire is always heard as enemy Spandau fire, quieter and with wider
                    // pitch jitter.
                    Shot(_gunsEnemy, Pick(gunSpandau), pan, 0.4f * pres, 0.1f);
                    break;
                case SimEventType.Hit:
                    // Engine hits sound metal, wing hits canvas, any other zone wood.
                    var set = e.zone == HitZone.Engine ? hitMetal : e.zone == HitZone.Wing ? hitCanvas : hitWood;
                    Shot(_hits, Pick(set), pan, (mine ? 0.9f : 0.5f) * pres, 0.12f);
                    break;
                case SimEventType.Jam:
                    // Jam and clear are only heard for the player, centred and not scaled by
                    // presence.
                    if (mine) Shot(_hits, gunJam, 0f, 0.9f, 0.02f);
                    break;
                case SimEventType.JamCleared:
                    if (mine) Shot(_hits, gunClear, 0f, 0.7f, 0.02f);
                    break;
                case SimEventType.Destroyed:
                    // A destruction caused by crashing plays no air explosion; the Crash case has
                    // its own ground explosion.
                    if (e.cause != DestroyCause.Crashed) Shot(_world, explosionAir, pan, 1f * pres, 0.05f);
                    break;
                case SimEventType.Crash:
                    // A crash is played at full volume whatever the camera width.
                    Shot(_world, explosionGround, pan, 1f, 0.05f);
                    break;
                case SimEventType.FlakBurst:
                    // far flak is muffled, near flak sharp
                    Shot(_world, flakBurst, pan, Mathf.Lerp(0.9f, 0.35f, Mathf.InverseLerp(20f, 160f, e.value)), 0.1f);
                    break;
                case SimEventType.Lightning:
                    // The flash came the instant the lightning did, the crash when its sound got here
                    StartCoroutine(DelayedThunder(e.value, pan));
                    break;
                case SimEventType.TargetDestroyed:
                    Shot(_world, explosionGround, pan, 0.75f * pres, 0.12f);
                    break;
                case SimEventType.GunDestroyed:
                    Shot(_world, explosionGround, pan, 0.6f * pres, 0.15f);
                    break;
                case SimEventType.BombBurst:
                    Shot(_world, explosionGround, pan, 1f, 0.03f);
                    break;
                case SimEventType.BalloonDestroyed:
                    Shot(_world, explosionAir, pan, 0.9f * pres, 0.08f);
                    break;
                case SimEventType.EngineCut:
                    if (mine) Shot(_hits, engineCut, 0f, 0.7f, 0.02f);
                    break;
                case SimEventType.EngineRestart:
                    if (mine) Shot(_hits, engineCatch, 0f, 0.7f, 0.02f);
                    break;
                case SimEventType.Touchdown:
                    // e.value sets how hard the touchdown sounds: 0.5 or less gives 0.35, 3.2 or
                    // more gives 1.
                    if (mine) Shot(_hits, Pick(hitWood), 0f, Mathf.Lerp(0.35f, 1f, Mathf.InverseLerp(0.5f, 3.2f, e.value)), 0.1f);
                    break;
                case SimEventType.OutOfAmmo:
                    if (mine) Shot(_hits, gunJam, 0f, 0.5f, 0.02f);
                    break;
                case SimEventType.Collision:
                    // A collision is heard for any aircraft, as three clips layered in the centre,
                    // two on the hits source and one on the world source.
                    Shot(_hits, Pick(hitWood), 0f, 1f, 0.15f);
                    Shot(_hits, Pick(hitMetal), 0f, 0.8f, 0.15f);
                    Shot(_world, Pick(hitCanvas), 0f, 0.7f, 0.1f);
                    break;
                case SimEventType.CrashLanded:
                    // A crash landing is placed by pan and louder for the player than for others.
                    Shot(_hits, Pick(hitWood), pan, (mine ? 1f : 0.6f) * pres, 0.12f);
                    Shot(_world, Pick(hitCanvas), pan, (mine ? 0.9f : 0.5f) * pres, 0.12f);
                    break;
            }
        }

        IEnumerator<YieldInstruction> DelayedThunder(float distance, float pan)
        {
            // 340 is the speed of sound in metres per second: a strike 1700 away is heard after 5
            // s, and the wait is held between 0.25 and 12 s. WaitForSeconds runs on scaled time,
            // so slow motion stretches it.
            yield return new WaitForSeconds(Mathf.Clamp(distance / 340f, 0.25f, 12f));
            var clip = Pick(thunder);
            if (clip == null) yield break;
            _thunder.panStereo = pan * 0.5f;            // the crash is too low to locate precisely
            _thunder.pitch = UnityEngine.Random.Range(0.9f, 1.08f);
            // The crash is at full volume within 300 and falls to 0.45 at 4000 or beyond.
            _thunder.PlayOneShot(clip, Mathf.Lerp(1f, 0.45f, Mathf.InverseLerp(300f, 4000f, distance)));
        }

        IEnumerator<YieldInstruction> DelayedArtillery(Vector3 where)
        {
            // z is how far downrange it landed; sound takes ~0.3 s per 100 m
            yield return new WaitForSeconds(Mathf.Clamp(where.z / 340f, 0.4f, 9f));
            // Artillery is distant colour: a random quiet volume, presence not applied, and pan
            // cut to 60% so it stays near the centre.
            Shot(_world, artilleryDistant, Pan(where) * 0.6f, UnityEngine.Random.Range(0.25f, 0.5f), 0.15f);
        }

        /// <summary>A near miss is heard as well as seen: an enemy round passing close to the player cracks by.</summary>
        void OnStep()
        {
            // Runs on each Stepped event, so the cooldown counts down by the fixed step length
            // once per call.
            var flow = GameFlow.Instance; var sim = flow.Sim;
            _passCooldown -= Time.fixedDeltaTime;
            // The cooldown keeps running outside Duel, so a crack can come on the first step back
            // in the duel.
            if (_passCooldown > 0f || flow.State != FlowState.Duel) return;
            var list = sim.projectiles;
            // Only rounds not owned by aircraft 0 count; the first within 9 of the player plays
            // one crack and ends the scan.
            for (int i = 0; i < list.Count; i++)
                if (list[i].ownerId != 0 && Vec3.Distance(list[i].pos, sim.player.pos) < 9f)
                {
                    Shot(_hits, bulletPass, UnityEngine.Random.Range(-0.5f, 0.5f), 0.5f, 0.2f);
                    _passCooldown = 0.16f; break;
                }
        }

        // ------------------------------------------------------------------ UI

        public string Reading => _voiceClip != null ? _voiceClip.name : "";
        /// <summary>
        /// Exposed so the UI can see which clip the menu is using after Awake's possible MenuRecord
        /// swap.
        /// </summary>
        public AudioClip MenuMusic => musicMenu;
        /// <summary>
        /// The current music duck under the voice, between MusicUnderVoice and 1.
        /// </summary>
        public float MusicDuck => _voiceDuck;

        /// <summary>
        /// A negative index stops reading; otherwise the index is two digits, so letter 3 after a
        /// loss loads LetterVoice/letter_03_loss.
        /// </summary>
        public void ReadLetter(int index, bool loss) { if (index < 0) StopReading(); else Read($"LetterVoice/letter_{index:00}{(loss ? "_loss" : "")}"); }
        public void ReadNarration(string name) => Read("Narration/" + name);

        void Read(string resource)
        {
            // Stopping first unloads the previous clip before a new one is loaded.
            StopReading();
            // The player turned the voice right down: don't read at all.
            if (GameSettings.Current.voiceVolume <= 0.005f) return;
            var clip = Resources.Load<AudioClip>(resource);
            // A missing clip leaves nothing playing, and _voiceClip stays null from StopReading.
            if (clip == null) return;
            // The state is captured so OnState can end the reading when the flow moves on.
            _readingState = GameFlow.Instance != null ? GameFlow.Instance.State : FlowState.Boot;
            _voiceClip = clip; _voice.clip = clip;
            _voice.pitch = 1f;
            _voice.panStereo = 0f;
            _voice.PlayDelayed(VoiceDelay);
            // A 10 s clip ends 1.2 + 10 + 0.2 = 11.4 s of unscaled time from now; the extra 0.2 s
            // keeps Update from cutting the last syllable.
            _voiceEnds = Time.unscaledTime + VoiceDelay + clip.length + 0.2f;
        }

        public void StopReading()
        {
            // Null until Awake has run: the narrator can stop during a scene's own loading, before this object exists.
            if (_voice == null) return;
            // The clip is cleared and unloaded even if it had not started yet, so a reading still
            // in its VoiceDelay is cancelled too.
            if (_voice.isPlaying) _voice.Stop();
            _voice.clip = null;
            // Unloads the clip Read loaded from Resources, so each reading holds its audio only
            // while it is current.
            if (_voiceClip != null) { Resources.UnloadAsset(_voiceClip); _voiceClip = null; }
        }

        /// <summary>
        /// Counts of UI sounds actually played, kept across directors since they are static.
        /// </summary>
        public static int UiTicks { get; private set; }
        public static int UiConfirms { get; private set; }
        /// <summary>
        /// Unscaled time until which click watching is suspended, because other sound is mixed over
        /// the music.
        /// </summary>
        float _busyUntil;

        /// <summary>
        /// How many of MixWatch.Clicks have been handled so far; static like _listened so both
        /// carry across scenes.
        /// </summary>
        static int _clicksLogged;
        static float _listened;
        /// <summary>
        /// Only the first 40 clicks are logged one by one; later ones are still counted.
        /// </summary>
        const int ClicksToLog = 40;

        /// <summary>
        /// Starts well in the past so the first Click is not suppressed.
        /// </summary>
        float _pressedAt = -10f;
        public const float TickAfterPress = 0.25f;

        public void Click()
        {
            // A tick within 0.25 s after a Confirm is dropped, so a confirm sound is not followed
            // straight away by a tick.
            if (uiClick == null || Time.unscaledTime - _pressedAt < TickAfterPress) return;
            UiTicks++; _busyUntil = Time.unscaledTime + 0.5f;
            _ui.pitch = 1f;
            _ui.PlayOneShot(uiClick, 0.8f);
        }

        public void Confirm()
        {
            // The press time is stamped even without a confirm clip, so the following tick is
            // still held back.
            _pressedAt = Time.unscaledTime;
            if (uiConfirm == null) return;
            UiConfirms++; _busyUntil = Time.unscaledTime + 0.5f;
            _ui.pitch = 1f;
            _ui.PlayOneShot(uiConfirm, 0.8f);
        }

        void WatchForClicks(GameFlow flow)
        {
            // While a sting or reading runs, busy is pushed 0.3 s ahead every frame, so listening
            // resumes 0.3 s after it ends.
            if (_sting.isPlaying || _voiceClip != null) _busyUntil = Mathf.Max(_busyUntil, Time.unscaledTime + 0.3f);
            // Only listen for clicks while the music is heard alone.
            bool legible = _flightSounds < 0.01f
                        && Time.unscaledTime > _busyUntil
                        && (flow == null || !flow.Paused)
                        && AudioListener.volume > 0f;
            // Clicks are counted only while the music plays alone: flight sounds faded out, no
            // recent UI or voice, not paused, and the listener not muted.
            MixWatch.Listening = legible;
            if (legible) _listened += Time.unscaledDeltaTime;
            int clicks = MixWatch.Clicks;
            // Handles every click that arrived since the last frame; the counter goes past 40
            // without logging, so no click is looked at twice.
            while (_clicksLogged < clicks)
            {
                _clicksLogged++;
                if (_clicksLogged <= ClicksToLog)
                    Debug.Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "[Barnstormer] A click in the game's own sound, {0:F1} s after the sound began ({1})",
                        MixWatch.SecondsOf(_clicksLogged), flow != null ? flow.State.ToString() : "-"));
            }
        }

        void Update()
        {
            var s = GameSettings.Current;
            var flow = GameFlow.Instance;
            // Unscaled time keeps every fade moving during pause and slow motion.
            float dt = Time.unscaledDeltaTime;

            // Batch mode and ForceMute silence the listener whatever the master volume.
            AudioListener.volume = (ForceMute || Application.isBatchMode) ? 0f : s.masterVolume;

            // Pause ducks everything including music; the fade is short so it isn't jarring.
            bool paused = flow != null && flow.Paused;
            // At 3 per second the duck falls from 1 to 0.125 in about 0.3 s.
            _pauseDuck = Mathf.MoveTowards(_pauseDuck, paused ? 0.125f : 1f, dt * 3f);

            bool flight = flow != null && (flow.State == FlowState.DuelIntro || flow.State == FlowState.Duel ||
                                          flow.State == FlowState.DuelEnd);
            _flightSounds = Mathf.MoveTowards(_flightSounds, flight ? 1f : 0f, dt * 2f);
            // Effects are silent outside flight because _flightSounds falls to 0 there.
            float sfxScale = s.effectsVolume * _pauseDuck * _flightSounds;

            // The reading ends on the clock set by Read, and its clip is unloaded.
            if (_voiceClip != null && Time.unscaledTime > _voiceEnds) StopReading();

            // Music ducks under the voice
            _voiceDuck = Mathf.MoveTowards(_voiceDuck,
                _voiceClip != null ? MusicUnderVoice : 1f, dt * 1.2f);
            // The voice follows its own setting only and is not ducked by pause.
            _voice.volume = s.voiceVolume;

            // Music is ducked by pause and voice here, and by the sting below.
            float musicScale = s.musicVolume * _pauseDuck * _voiceDuck;
            // Crossfade (1.5 s) rather than cut
            _musicFade = Mathf.MoveTowards(_musicFade, 1f, dt / 1.5f);
            // The duck starts to recover only after the sting has finished.
            if (!_sting.isPlaying) _stingDuck = Mathf.MoveTowards(_stingDuck, 1f, dt * 0.6f);

            foreach (var src in new[] { _musicA, _musicB })
            {
                // The active source gets _musicFade and the other its complement: at 0.4 the new
                // music plays at 0.4 and the old at 0.6.
                float fade = src == _activeMusic ? _musicFade : (1f - _musicFade);
                // The old source is stopped only once the crossfade is complete.
                if (src != _activeMusic && _musicFade >= 1f && src.isPlaying) src.Stop();
                src.volume = fade * musicScale * 0.55f * _stingDuck;
            }
            _sting.volume = musicScale * 0.8f;      // no duck of its own above: it only ducks the music under it
            // UI sounds follow only the effects setting, with no pause duck or flight fade.
            _ui.volume = s.effectsVolume;
            WatchForClicks(flow);
            // One-shot sources take sfxScale as their source volume, which scales each PlayOneShot
            // volume.
            foreach (var src in new[] { _gunsPlayer, _gunsEnemy, _hits, _world, _thunder })
                src.volume = sfxScale;

            // Everything below needs a simulation.
            if (flow == null || flow.Sim == null) return;

            var p = flow.Sim.player;
            // Before the flow leaves Boot, the wind and wires stay silent.
            bool live = flow.State != FlowState.Boot;

            // Slow motion lowers every pitch
            float slow = Mathf.Lerp(0.6f, 1f, Mathf.InverseLerp(0.3f, 1f, Mathf.Max(Time.timeScale, 0.3f)));

            // ---- The duel music opens up as the enemy closes in
            var target = flow.Target;
            // With no target the gap counts as 5000, far enough to keep the duel music closed.
            float gap = target != null ? Vec3.Distance(p.pos, target.pos) : 5000f;
            // In a duel the music is closed at 1100 or more and fully open at 250 or less;
            // DuelIntro keeps it closed and every other state keeps it open.
            float closeness = flow.State == FlowState.Duel ? Mathf.InverseLerp(1100f, 250f, gap)
                : flow.State == FlowState.DuelIntro ? 0f
                : 1f;
            // Squaring opens it late: a gap of 675 gives closeness 0.5, squared 0.25, a cutoff aim
            // of 900 + 0.25 × 19100 = 5675 Hz. Moving 1 - e^(-2 dt) of the way each frame covers
            // about 86% per second whatever the frame rate.
            _musicFilter.cutoffFrequency = Mathf.Lerp(_musicFilter.cutoffFrequency,
                Mathf.Lerp(900f, 20000f, closeness * closeness),
                1f - Mathf.Exp(-2f * dt));

            // ---- Wind and wires
            float loudness = Mathf.InverseLerp(15f, p.spec.neverExceed, p.airspeed);
            // Wind, wires, rain and gusts are all silent while the player is on the ground.
            bool aloft = live && !p.onGround;
            // Wind is faint at 15 airspeed and loudest at the never-exceed speed.
            _wind.volume = aloft ? sfxScale * Mathf.Lerp(0.025f, 0.26f, loudness) * Presence : 0f;
            _wind.pitch = Mathf.Lerp(0.6f, 1.5f, loudness) * slow;
            // Wires start howling at 80% of the never-exceed speed and are full at 105%: with a
            // limit of 200, 160 is silent and 185 gives half, a volume of 0.3 × sfxScale.
            float howl = Mathf.InverseLerp(0.8f * p.spec.neverExceed, 1.05f * p.spec.neverExceed, p.airspeed);
            _wire.volume = aloft ? sfxScale * howl * 0.6f : 0f;
            _wire.pitch = Mathf.Lerp(0.8f, 1.25f, howl) * slow;

            // A burning aircraft stays loud as it falls, but a crash into the ground or a
            // break-up doesn't count as burning, and the fire goes quiet once the
            // aircraft is on the ground.
            bool burning = (p.onFire || (p.destroyed && p.cause != DestroyCause.Crashed && p.cause != DestroyCause.BrokeUp)) && !p.onGround;
            // Fire fades at 2 per second rather than cutting.
            _fire.volume = Mathf.MoveTowards(_fire.volume, burning ? sfxScale * 0.7f : 0f, dt * 2f);
            // The buffet is only heard in Duel, for an aircraft not destroyed, and fades quickly
            // at 4 per second.
            _buffet.volume = Mathf.MoveTowards(_buffet.volume, p.stalled && !p.destroyed && flow.State == FlowState.Duel ? sfxScale * 0.7f : 0f, dt * 4f);
            // Front-line scenery adds its ambience loop, fading slowly at 0.8 per second.
            _ambience.volume = Mathf.MoveTowards(_ambience.volume, flow.Scenery.frontLine ? sfxScale * 0.6f : 0f, dt * 0.8f);

            // Weather is ambience: it fills out the soundscape
            var look = flow.Look;
            // Same states as the flight fade, so weather is heard only in flight.
            bool ambient = flow.State == FlowState.Duel || flow.State == FlowState.DuelIntro || flow.State == FlowState.DuelEnd;
            // The flight clock counts only unpaused duel time, in unscaled seconds.
            if (flow.State == FlowState.Duel && !paused) _flightClock += dt;
            // Rain follows the look's rain amount and the camera width.
            _rain.volume = Mathf.MoveTowards(_rain.volume, ambient && aloft ? sfxScale * 0.26f * look.rain * Presence : 0f, dt * 1.5f);
            // A slow swell rides on the static gust hiss, so wind that never stops still has a waver in it
            _gustSwell = 0.55f + 0.45f * Mathf.PerlinNoise(Time.time * 0.35f, 3.1f);
            // The swell stays between about 0.55 and 1, and because it reads scaled time it slows
            // in slow motion; it shapes both gust volume and pitch.
            _gust.volume = Mathf.MoveTowards(_gust.volume, ambient && aloft ? sfxScale * 0.25f * look.windNoise * _gustSwell : 0f, dt * 1.5f);
            _gust.pitch = Mathf.Lerp(0.85f, 1.2f, _gustSwell) * slow;

            // The clack as the player starts clearing a jam
            bool clearing = p.jammed && p.clearTimer > 0f;
            // Only the first frame of clearing plays the clack. Clears that come from elsewhere
            // are handled by the JamCleared event.
            if (clearing && !_playerWasClearing) Shot(_hits, gunClear, 0f, 0.9f, 0.02f);
            // Remembered for the next frame's edge test.
            _playerWasClearing = clearing;

            // The player's own engine is always heard, and louder
            Engine(_engines[0], flow.playerView, sfxScale, 0.62f, slow, isPlayer: true);

            // The two other voices follow the aircraft EngineEars picks from their distances to the player. A voice that
            // has to move to another aircraft first fades out on the old one.
            var views = flow.Views;
            // Grows to twice the view count, so it is not reallocated each frame.
            if (_distances.Length < views.Count) _distances = new float[views.Count * 2];
            for (int i = 0; i < views.Count; i++)
            {
                var v = views[i];
                // Hidden views, the player's own and views without an aircraft get infinite
                // distance, so they count as farthest.
                bool promising = v != null && v != flow.playerView && v.gameObject.activeSelf && v.Aircraft != null && flow.playerView != null;
                _distances[i] = promising ? (v.Position - flow.playerView.Position).magnitude : float.PositiveInfinity;
            }
            {
                // Voices 1 and 2 are handled in turn; for each, keepIdx is the aircraft it already
                // holds and takeIdx the one the other voice holds, both passed to
                // EngineEars.Choose.
                for (int k = 1; k <= 2; k++)
                {
                    int keepIdx = IndexOf(views, _heard[k]);
                    int takeIdx = IndexOf(views, _heard[3 - k]);
                    int choice = EngineEars.Choose(keepIdx, takeIdx, _distances, views.Count);
                    // A negative choice means no aircraft.
                    var chosen = choice >= 0 ? views[choice] : null;
                    // A change of aircraft while the voice is still above 0.01 gain only fades it
                    // out; Engine is not called, so it keeps its last revs until a later frame
                    // finds it quiet and makes the switch.
                    if (chosen != _heard[k] && _heard[k] != null && _engines[k].CurrentGain > 0.01f)
                    {
                        _waiting[k] = chosen; _engines[k].targetGain = 0f;
                    }
                    else
                    {
                        if (chosen != _heard[k])
                        {
                            // Only counted when a voice moves from one aircraft to another.
                            if (_heard[k] != null && chosen != null) EngineSwitches++;
                            // The voice switches at once when it was idle or has gone quiet, and
                            // snap is set on the synth.
                            _heard[k] = chosen; _waiting[k] = null; _engines[k].snap = true;
                        }
                        // Enemy voices start from a base gain of 0.5 against the player's 0.62.
                        Engine(_engines[k], _heard[k], sfxScale, 0.5f, slow, isPlayer: false);
                    }
                }
            }
        }

        static int IndexOf(IReadOnlyList<AircraftView> list, AircraftView v)
        {
            // A destroyed view compares equal to null in Unity, so it counts as not in the list.
            if (v == null) return -1;
            for (int i = 0; i < list.Count; i++)
                if (list[i] == v) return i;
            return -1;
        }

        /// <summary>Drives one engine voice from its aircraft: revs, load, misfiring, loudness and pan.</summary>
        void Engine(EngineSynth synth, AircraftView view, float fx, float baseGain, float slow, bool isPlayer)
        {
            // A missing, hidden or incomplete view silences the voice rather than leaving it on
            // its last settings.
            if (view == null || !view.gameObject.activeSelf || view.Aircraft == null || view.Asset == null) { synth.targetGain = 0f; return; }
            var a = view.Aircraft;
            synth.cylinders = view.Asset.cylinders;
            synth.rotary = a.spec.rotaryEngine;
            // Revs never go below 60 and drop with slow motion.
            synth.targetRpm = Mathf.Max(60f, view.Rpm) * slow;
            // A dead engine gets no load and no sputter.
            bool engineDead = a.engineHealth <= 0f || a.destroyed || a.engineCut;
            synth.targetLoad = engineDead ? 0f : a.enginePower01;
            // Sputter is 0 at or above 60% of full engine health and rises to 1 at zero: at 30% it
            // is 0.5.
            synth.sputter = engineDead ? 0f : 1f - Mathf.Clamp01(a.engineHealth / (0.6f * a.spec.engineHealth));

            float gain = baseGain * fx * Presence;
            // A distant engine gets quieter.
            if (!isPlayer && rig != null)
            {
                // Distance from the camera focus in visible widths, so it reads the same at any
                // zoom.
                float dist = Vector3.Distance(view.Position, rig.Focus) / Mathf.Max(1f, rig.VisibleWidth);
                // Within half a width the engine is at full gain; at three widths or more it drops
                // to 0.15.
                gain *= Mathf.Lerp(1f, 0.15f, Mathf.InverseLerp(0.5f, 3f, dist));
            }
            // An aircraft on the ground or parked is silent; a dead engine in the air keeps 35%
            // for its windmilling.
            if (a.onGround || a.parked) gain = 0f;
            else if (engineDead) gain *= 0.35f;   // the windmilling grumble of a dead engine
            synth.targetGain = gain;
            // The engine's pan comes from where it is in the picture, like every other sound.
            synth.targetPan = Pan(view.Position);
        }
    }
}
