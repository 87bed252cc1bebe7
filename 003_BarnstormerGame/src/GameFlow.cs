/*
 * Runs the game's top-level flow as a single MonoBehaviour. It builds a fresh simulation for the
 * title screen, each campaign duel, each free duel and each career mission, binds the aircraft
 * views to the simulated aircraft, and steps the simulation in FixedUpdate at a fixed 0.01 s while
 * Update moves between states on timers and outcomes. Starting a duel or mission goes through
 * BeginDuel or BeginMission, which first swap the additive scenery scene in a coroutine when
 * needed and then call the matching Now method that builds Sim. When a sortie ends, CompleteDuel
 * records stats and lost airframes, saves campaign or career progress to GameSettings and enters
 * DuelResult, and Continue chooses what follows. Pause, slow motion and scenery switches all write
 * Time.timeScale, and each entry path puts it back to 1 so a stale value never carries into the
 * next sortie.
 */
using System.Collections;
using System.Collections.Generic;
using Barnstormer.Flight;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Barnstormer.Game
{
    /// <summary>The game's flow as a state machine: title, campaign duels (intro, fight, verdict), run result,
    /// pause. Owns the fixed simulation step and drives the aircraft views, so the simulation stays the single
    /// source of truth and everything else is a reader.</summary>
    [DefaultExecutionOrder(-100)]
    public sealed class GameFlow : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this object, so a
        /// second instance being destroyed does not null out the live one.
        /// </summary>
        public static GameFlow Instance { get; private set; }

        public GameData data;
        public AircraftView playerView;
        public AircraftView enemyView;
        public AircraftView enemy2View;   // second enemy in a pair duel; inactive otherwise
        /// <summary>
        /// Rebuilt by BindViews or BindSortieViews for each new sim; index 0 is always the player's
        /// view, followed by enemies and then friends.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<AircraftView> Views => _views;
        public Transform aircraftRoot;   // extra aircraft views are parented here when set

        public FlowState State { get; private set; }
        public bool Paused { get; private set; }
        public DuelSim Sim { get; private set; }
        public PlayerControls Controls { get; private set; }
        public int DuelIndex { get; private set; }
        /// <summary>
        /// A free duel only wins while its definition exists; otherwise the campaign duel is picked
        /// with DuelIndex clamped into the array, so an index of 7 with five duels reads duels[4].
        /// </summary>
        public DuelDefinition CurrentDuel => FreeDuel && _freeDuel != null
            ? _freeDuel : data.duels[Mathf.Clamp(DuelIndex, 0, data.duels.Length - 1)];
        public bool FreeDuel { get; private set; }

        /// <summary>The loaded world. Scene changes flow through one place so listeners re-resolve their
        /// anchors automatically instead of each caller remembering.</summary>
        public Scenery Scenery
        {
            get => _scenery;
            private set
            {
                // Assigning the same Scenery object again raises nothing; only a different
                // instance fires SceneryChanged, so repeated assignment from BeginDuel or
                // BeginMission is harmless.
                if (ReferenceEquals(_scenery, value)) return;
                _scenery = value;
                SceneryChanged?.Invoke();
            }
        }

        public event System.Action SceneryChanged;
        /// <summary>
        /// Raised by SetState with the previous state first, after State and StateTime have already
        /// been updated, so listeners can read the new state directly.
        /// </summary>
        public event System.Action<FlowState, FlowState> StateChanged;
        /// <summary>
        /// Fires only when the pause flag actually flips, because SetPaused returns early on a
        /// repeat.
        /// </summary>
        public event System.Action<bool> PauseChanged;
        /// <summary>
        /// Fired once per entry of Sim.events after each fixed step, before Stepped.
        /// </summary>
        public event System.Action<SimEvent> SimEventRaised;
        public event System.Action Stepped;   // every simulation tick, after the aircraft have moved

        // The career: themed sorties. CareerMission is the picture of the thing being flown right now - the
        // thing HUD, briefing, debrief all read.
        public bool CareerSortie { get; private set; }
        public int MissionIndex { get; private set; }
        /// <summary>
        /// The index is clamped, so an index past the end reads the last mission rather than
        /// throwing.
        /// </summary>
        public CareerMission Mission => Career.Missions[Mathf.Clamp(MissionIndex, 0, Career.Missions.Length - 1)];

        /// <summary>The mission being flown, living in Sim. Flow keeps no copy of its own.</summary>
        public Barnstormer.Flight.MissionRun Run => Sim == null ? null : Sim.mission;
        public int LetterIndex { get; private set; }
        public CareerLetter Letter => Career.Letters[Mathf.Clamp(LetterIndex, 0, Career.Letters.Length - 1)];
        /// <summary>
        /// Victories sums every won career sortie's LastVictories and is saved with the career;
        /// LastVictories and LastBombersLost describe only the sortie just flown.
        /// </summary>
        public int Victories { get; private set; }
        public int LastVictories { get; private set; }
        /// <summary>
        /// On an intercept this holds wingmen lost rather than bombers, as CompleteDuel chooses by
        /// mission kind.
        /// </summary>
        public int LastBombersLost { get; private set; }

        /// <summary>The twist of the situation being flown, and of the one just flown.</summary>
        public Barnstormer.Flight.Twist Twist => Sim == null || Sim.mission == null
            ? Barnstormer.Flight.Twist.None : Sim.mission.spec.twist;
        /// <summary>
        /// Set in CompleteDuel only when the mission reports its twist as shown, and cleared to
        /// None when a mission starts, so a debrief never shows a twist from an earlier sortie.
        /// </summary>
        public Barnstormer.Flight.Twist LastTwist { get; private set; }

        /// <summary>
        /// True on the final mission index or beyond; Continue uses it to send the player to the
        /// closing letter instead of advancing.
        /// </summary>
        public bool LastMission => MissionIndex + 1 >= Career.Missions.Length;
        /// <summary>A saved career that has not yet been finished.</summary>
        public bool CareerInProgress => GameSettings.Current.career.inProgress
            && GameSettings.Current.career.mission < Career.Missions.Length;
        public int CareerNextMission => Mathf.Clamp(GameSettings.Current.career.mission, 0, Career.Missions.Length - 1);

        /// <summary>Where the sun sits between the sortie's start and end, whichever kind of sortie is being
        /// flown.</summary>
        public float SunProgress => CareerSortie
            ? (Sim == null ? 0f : Mathf.Clamp01(Sim.time / 540f))
            : DuelProgress;

        /// <summary>Inbound the guide points at the home field: the objective is done or the bombs are gone.</summary>
        public bool GuideHome => CareerSortie && Run != null && (Run.objectiveComplete || Run.OutOfBombs);
        /// <summary>The current leg's course. Set at takeoff and corrected along the way.</summary>
        public float LegHeadingDeg { get; private set; }
        /// <summary>
        /// Latches for UpdateLeg: the home bearing, the bombers' turn and the outbound leg are each
        /// fixed once and then held; all three are reset when a mission begins.
        /// </summary>
        bool _homeLegSet;
        bool _bombersTurned;
        bool _outLegSet;
        /// <summary>
        /// The title patrol flies at this height above the scenery datum.
        /// </summary>
        public const float TitleAltitude = 1650f;

        /// <summary>
        /// Only the lowest difficulty level (0 or below) shows cues; DebugCuesAlways can force them
        /// on at any level.
        /// </summary>
        public static bool CuesFor(int level) => level <= 0;
        public bool CuesShown { get; private set; } = true;
        /// <summary>The current sortie's sky.</summary>
        public WeatherLook Look { get; private set; } = WeatherLooks.Clear;
        /// <summary>
        /// True on the last campaign duel; never for a free duel, which has no next sortie.
        /// </summary>
        public bool LastSortie => !FreeDuel && DuelIndex + 1 >= data.duels.Length;

        public DuelOutcome LastOutcome { get; private set; }
        /// <summary>How the last sortie's pilot met their end.</summary>
        public DestroyCause LastPlayerCause { get; private set; }
        /// <summary>
        /// Counts losses across a whole run or career; it is saved with progress, restored on
        /// continue and decides the final decoration.
        /// </summary>
        public int AirframesLost { get; private set; }
        public DuelStats LastDuelStats { get; private set; } = new DuelStats();
        public DuelStats RunStats { get; private set; } = new DuelStats();
        /// <summary>
        /// Written only by ConcludeRun or ConcludeCareer, and empty until one of them runs.
        /// </summary>
        public string Decoration { get; private set; } = "";
        public bool NewBest { get; private set; }
        /// <summary>
        /// Unscaled seconds since the last SetState, frozen while paused; DuelEnd uses it to time
        /// the move to the result screen.
        /// </summary>
        public float StateTime { get; private set; }
        /// <summary>
        /// These defaults equal the values EnterTitle sets for the title sky.
        /// </summary>
        public float SortieSunStart { get; private set; } = 10f;
        public float SortieSunEnd { get; private set; } = 8.6f;
        public float SortieExposure { get; private set; } = 12f;
        /// <summary>
        /// Sim.time includes the intro, and so does timeLimit, which gets IntroSeconds added: with
        /// a 120 s limit, timeLimit is 123.6 and a time of 61.8 gives 0.5. A zero limit yields 0.
        /// </summary>
        public float DuelProgress => Sim == null || Sim.timeLimit <= 0 ? 0f : Mathf.Clamp01(Sim.time / Sim.timeLimit);

        /// <summary>The map the sim flies over; passed on to the current sim when set.</summary>
        public ITerrain Terrain { get => _terrain; set { _terrain = value; if (Sim != null) Sim.terrain = value; } }
        /// <summary>
        /// Of the three sim builders, only BeginMissionNow passes Ground to the new sim.
        /// </summary>
        public IGround Ground { get => _ground; set { _ground = value; if (Sim != null) Sim.ground = value; } }

        /// <summary>
        /// Counted down in unscaled time during DuelEnd while the time scale sits at 0.4.
        /// </summary>
        public const float KillCamSeconds = 3f;   // slow-motion after a duel ends

        /// <summary>Set by a hands-on editor try: however the sortie ends, the career is not saved.</summary>
        public bool CareerHeld { get; private set; }

        /// <summary>Ironman career sortie: one life, losses end the career.</summary>
        public bool Ironman => CareerSortie && GameSettings.Current.career.ironman && !CareerHeld;

        void Awake()
        {
            // The singleton is set first so components created below can already reach it.
            Instance = this;
            // Each helper is added only when none exists yet, so a scene that already holds one is
            // not given a duplicate.
            if (GetComponent<TestMode>() == null) gameObject.AddComponent<TestMode>();
            if (Object.FindAnyObjectByType<GroundLife>() == null) new GameObject("GroundLife").AddComponent<GroundLife>();
            if (Object.FindAnyObjectByType<FrontBattle>() == null) new GameObject("FrontBattle").AddComponent<FrontBattle>();
            // 0.01 s is 100 simulation ticks per second; Sim.Step and StepAlpha both read this
            // value.
            Time.fixedDeltaTime = 0.01f;
            // -1 leaves the frame rate uncapped, and StepAlpha smooths views between fixed steps
            // at whatever rate results.
            Application.targetFrameRate = -1;
            string[] args = System.Environment.GetCommandLineArgs();
            // -autoplay gives the player a scripted pilot and lets result screens advance
            // themselves; it or -shots marks the session unattended.
            _autoplay = System.Array.IndexOf(args, "-autoplay") >= 0;
            Unattended = _autoplay || System.Array.IndexOf(args, "-shots") >= 0;
            // Persistence is switched off before settings are loaded, so an unattended session
            // never writes settings.
            if (Unattended) GameSettings.Persist = false;
            GameSettings.Load();
            // "-mode 2d" chooses side view and any other value chooses full 3D; a trailing -mode
            // with no value after it is ignored.
            int mode = System.Array.IndexOf(args, "-mode");
            if (mode >= 0 && mode + 1 < args.Length)
                GameSettings.Current.flightMode = args[mode + 1] == "2d" ? FlightMode.SideView : FlightMode.Full3D;
            Controls = new PlayerControls();
            Controls.PausePressed += OnPausePressed;
            // A held restart acts only in a live, unpaused Duel and always counts as a lost
            // airframe.
            Controls.RestartHeld += () =>
            {
                if (State == FlowState.Duel && !Paused) RestartDuel(true);
            };
            // Unsubscribed in OnDestroy, since GameSettings.Changed is static and would otherwise
            // keep this object alive.
            GameSettings.Changed += OnSettingsChanged;
            // The default scenery is loaded additively only when it is not already open, so a
            // scene that already contains it is not loaded twice.
            if (!SceneManager.GetSceneByName(Scenery.sceneName).isLoaded)
                SceneManager.LoadScene(Scenery.sceneName, LoadSceneMode.Additive);
        }

        void Start()
        {
            // Settled before the title is entered, so an Ironman sortie left underway by a
            // previous session is posted missing before any career menu reads the save.
            SettleAnAbandonedSortie();
            EnterTitle();
        }

        public event System.Action FixesForgotten;

        /// <summary>
        /// Saved map holes are cleared only on a career sortie that is not held, but listeners are
        /// told in every case.
        /// </summary>
        void ForgetTheFixes()
        {
            if (CareerSortie && !CareerHeld) GameSettings.Current.career.mapHoles.Clear();
            FixesForgotten?.Invoke();
        }

        /// <summary>
        /// nextMission equal to the mission count marks the career finished: inProgress becomes
        /// false and mission is clamped to the count rather than the last index, so with 10
        /// missions SaveCareer(10) stores mission 10. A held career writes nothing.
        /// </summary>
        void SaveCareer(int nextMission)
        {
            if (CareerHeld) return;
            CareerProgress c = GameSettings.Current.career;
            c.inProgress = nextMission < Career.Missions.Length;
            c.mission = Mathf.Clamp(nextMission, 0, Career.Missions.Length);
            c.time = RunStats.time;
            c.roundsFired = RunStats.roundsFired;
            c.roundsHit = RunStats.roundsHit;
            c.airframesLost = AirframesLost;
            c.victories = Victories;
            GameSettings.Save();
        }

        void ShowLetter(int index)
        {
            // Pause and slow motion are cleared so a letter that follows a slowed ending runs at
            // normal speed.
            SetPaused(false);
            Time.timeScale = 1f;
            _slowMoTimer = 0f;
            LetterIndex = index;
            // Restarting the autoplay timer gives each letter the full 2.5 s before auto-advance.
            _autoplayTimer = 0;
            SetState(FlowState.Letter);
        }

        void BeginMission(bool briefing)
        {
            if (_switchingScenery) return;   // one switch at a time; the async load is not re-entrant
            CareerSortie = true;
            FreeDuel = false;
            // Kept in a field because BeginMissionNow may run later as a no-argument callback from
            // SwitchScenery.
            _briefFirst = briefing;
            // A different scene goes through the coroutine, which calls BeginMissionNow once
            // loading ends; the same scene just reassigns Scenery and starts at once.
            Scenery wanted = Sceneries.ById(Mission.scenery);
            if (wanted.sceneName != Scenery.sceneName) { StartCoroutine(SwitchScenery(wanted, BeginMissionNow)); return; }
            Scenery = wanted;
            BeginMissionNow();
        }

        void BeginMissionNow()
        {
            SetPaused(false);
            Time.timeScale = 1f;
            _slowMoTimer = 0f;
            CareerMission mission = Mission;
            // The stored difficulty is clamped into the table, so an out-of-range saved value
            // still picks a real level.
            int level = Mathf.Clamp(GameSettings.Current.difficulty, 0, data.difficulties.Length - 1);
            var difficulty = data.difficulties[level];
            CuesShown = CuesFor(level) || DebugCuesAlways;
            float datum = Scenery.datum;
            // The mist top is the home field's height plus the mission's mist depth; -1 is passed
            // when the mission has no mist.
            Look = WeatherLooks.For(mission.weather, Scenery.winter, mission.mistDepth > 0f ? Scenery.home.centre.y + mission.mistDepth : -1f, datum);
            Barnstormer.Flight.Weather weather = Career.WeatherFor(mission, Scenery);
            // Unity's integer Random.Range excludes the upper bound, so seeds run from 1 to
            // 999999.
            uint seed = (uint)Random.Range(1, 1000000);
            // Twist first; unattended runs and non-persisting sessions fly the mission as declared.
            var spec = mission.build();
            // DebugTwist wins when set; otherwise unattended or non-persisting sessions fly with
            // no twist, and only normal sessions draw one from _twistDice.
            Career.ApplyTwist(DebugTwist ?? (Unattended || !GameSettings.Persist ? Barnstormer.Flight.Twist.None : Career.DrawTwist(mission, _twistDice)), spec);
            LastTwist = Barnstormer.Flight.Twist.None;
            Sim = MissionRun.Create(spec, data.playerAircraft.spec.Clone(), seed,
                            difficulty.aimErrorScale, difficulty.reactionScale);
            Sim.terrain = Terrain;
            Sim.ground = Ground;
            Sim.clouds = WeatherLibrary.Banks(mission.weather, datum);
            Sim.weather = weather;
            Sim.arenaRadius = data.arenaRadius;
            Sim.victoryDelay = 3f;
            Sim.planar = false;
            // Both enemies of a pair attack together only at the top difficulty level.
            Sim.pairBothAttack = level >= data.difficulties.Length - 1;
            // A scripted pilot replaces player input for autoplay or for either debug landing or
            // crash request; its seed derives from the mission seed, e.g. seed 10 gives 31.
            if (_autoplay || DebugLandAt != "" || DebugCrashOnReturn)
            {
                var pilot = new SortiePilot(seed * 3 + 1);
                // "other" sends the scripted pilot to the mission's first alternative field.
                if (DebugLandAt == "other") pilot.landAt = Sim.mission.spec.otherFields[0];
                pilot.crashOnReturn = DebugCrashOnReturn;
                Sim.playerPilot = pilot;
            }
            Sim.Begin(Scenery.duelAltitude, 1700);
            Sim.player.damageTakenScale = difficulty.playerDamageScale;
            Sim.player.stallAssist = difficulty.stallAssist;
            Sim.player.fullModel = FullModelFor(level);
            Sim.player.aimAssistConeDeg = AimAssist.ConeForSkill(level);
            // Views are bound only after Begin so they attach to the player and the aircraft lists
            // Begin produced.
            BindSortieViews();
            WeatherLook look = WeatherLooks.ById(mission.weather);
            // Any mission value above zero overrides the weather look's default; zero or less
            // falls back to the look.
            SortieSunStart = mission.sunStart > 0 ? mission.sunStart : look.sunStart;
            SortieSunEnd = mission.sunEnd > 0 ? mission.sunEnd : look.sunEnd;
            SortieExposure = mission.exposure > 0 ? mission.exposure : look.exposure;
            // The leg starts on the takeoff heading, and the UpdateLeg latches are cleared for the
            // new sortie.
            LegHeadingDeg = Sim.mission.spec.takeoffHeadingDeg;
            _homeLegSet = false;
            _bombersTurned = false;
            _outLegSet = false;
            LastOutcome = DuelOutcome.None;
            LastFailReason = "";
            LastBombersLost = 0;
            LastVictories = 0;
            _autoplayTimer = 0;
            // Career sorties skip DuelIntro and go straight to either the briefing or the fight.
            SetState(_briefFirst ? FlowState.Briefing : FlowState.Duel);
        }

        /// <summary>The briefing panel's button. Ignored outside the briefing state.</summary>
        public void TakeOff()
        {
            if (State == FlowState.Briefing) SetState(FlowState.Duel);
        }

        /// <summary>How the last sortie was lost, so the debrief can say what actually happened.</summary>
        public string LastFailReason { get; private set; } = "";
        /// <summary>Set when an Ironman loss has ended the career ("lost" or "captured").</summary>
        public string CareerEndedBy { get; private set; } = "";

        /// <summary>Player first, then the mission's aircraft. Extra views are pooled because the count varies
        /// per sortie.</summary>
        void BindSortieViews()
        {
            _views.Clear();
            int extra = 0;
            // Enemy 0 maps to enemyView and enemy 1 to enemy2View when it is assigned; every other
            // aircraft draws the next pooled view. The pool grows on demand, each new view getting
            // engine and muzzle anchor children.
            AircraftView Next(int enemyIndex)
            {
                if (enemyIndex == 0) return enemyView;
                if (enemyIndex == 1 && enemy2View != null) return enemy2View;
                while (_extraViews.Count <= extra)
                {
                    // Names continue from the pool's size, so the first pooled view is "Aircraft
                    // 4".
                    var go = new GameObject($"Aircraft {_extraViews.Count + 4}");
                    go.transform.SetParent(aircraftRoot != null ? aircraftRoot : enemyView.transform.parent, false);
                    var v = go.AddComponent<AircraftView>();
                    var e = new GameObject("EngineAnchor"); e.transform.SetParent(go.transform, false);
                    var m = new GameObject("MuzzleAnchor"); m.transform.SetParent(go.transform, false);
                    v.engineAnchor = e.transform; v.muzzleAnchor = m.transform;
                    _extraViews.Add(v);
                }
                return _extraViews[extra++];
            }

            playerView.Bind(Sim.player, data.playerAircraft, true);
            playerView.gameObject.SetActive(true);
            _views.Add(playerView);

            for (int i = 0; i < Sim.enemies.Count; i++)
            {
                // Activation is left to ShowWhoIsThere, which runs at the end and shows only
                // aircraft that are not parked.
                var v = Next(i);
                v.Bind(Sim.enemies[i], data.AircraftById(Sim.enemies[i].spec.id), false);
                _views.Add(v);
            }
            // With fewer than two enemies enemy2View stays unbound, so it is hidden here.
            if (Sim.enemies.Count < 2 && enemy2View != null) enemy2View.gameObject.SetActive(false);

            for (int i = 0; i < Sim.friends.Count; i++)
            {
                // Passing 2 always draws from the pool; e.g. three enemies and two friends with
                // enemy2View set use enemyView, enemy2View and pool entries 0, 1 and 2.
                var v = Next(2);
                v.Bind(Sim.friends[i], data.AircraftById(Sim.friends[i].spec.id), false);
                _views.Add(v);
            }
            // Pooled views beyond those used this sortie are hidden; the used ones are shown or
            // hidden by ShowWhoIsThere.
            for (int i = extra; i < _extraViews.Count; i++) _extraViews[i].gameObject.SetActive(false);
            ShowWhoIsThere();
        }

        /// <summary>A parked aircraft's model leaves the sky. Re-enabling snaps the view so it does not glide in
        /// from a stale position.</summary>
        void ShowWhoIsThere()
        {
            // A view's active state is changed only when it differs, so Snap runs once per
            // reappearance rather than every tick.
            for (int i = 1; i < _views.Count; i++)   // 0 is the player's
            {
                var v = _views[i];
                bool should = v.Aircraft != null && !v.Aircraft.parked;
                if (v.gameObject.activeSelf != should)
                {
                    v.gameObject.SetActive(should);
                    if (should) v.Snap();
                }
            }
        }

        /// <summary>Where the leg is taking you: the home field inbound, the bombers on an escort, the lead
        /// raider on an intercept, otherwise the outbound course towards the guide point.</summary>
        void UpdateLeg()
        {
            if (Run == null) return;
            var spec = Run.spec;
            var pos = Sim.player.pos;
            // Inbound: the home bearing is set once and then held through turns.
            if (GuideHome)
            {
                float bearing = Career.Bearing(pos, spec.home.centre);
                float distance = (spec.home.centre - pos).HorizontalLength;
                // a turn pulls the bearing a few degrees either way; only a genuinely new point gets corrected
                if (_homeLegSet && (distance < 1800 || Mathf.Abs(Mathf.DeltaAngle(bearing, LegHeadingDeg)) < 60)) return;
                // on the field there is no bearing left to follow
                if (distance < 400) return;
                _homeLegSet = true;
                LegHeadingDeg = bearing;
                return;
            }
            // Leaving the inbound case drops the latch, so the next inbound leg is worked out
            // afresh.
            _homeLegSet = false;
            if (spec.kind == MissionKind.Escort && Run.BombersUp)
            {
                // once the bombers turn for home, follow them to the end of their route
                Aircraft friend = null;
                // The first bomber still flying and not parked stands in for the formation.
                foreach (var f in Sim.friends) if (!f.destroyed && !f.parked) { friend = f; break; }
                if (friend == null || _bombersTurned) return;
                // A heading more than 110° off the takeoff course counts as turned for home:
                // takeoff 0° and bomber heading 200° differ by 160°. The leg then latches towards
                // the route's last point.
                if (Mathf.Abs(Mathf.DeltaAngle(friend.HeadingDeg, spec.takeoffHeadingDeg)) > 110)
                {
                    _bombersTurned = true;
                    LegHeadingDeg = Career.Bearing(friend.pos, spec.route[^1]);
                }
                return;
            }
            if (spec.kind == MissionKind.Intercept && Run.RaidUp)
            {
                var lead = Run.LeadRaider;
                if (lead == null) return;
                float bearing = Career.Bearing(pos, lead.pos);
                // The leg flips only when the lead is over 150 m away and its bearing is more than
                // 110° off the current leg.
                if ((lead.pos - pos).HorizontalLength > 150 && Mathf.Abs(Mathf.DeltaAngle(bearing, LegHeadingDeg)) > 110)
                {
                    // flip along the mission's course, whichever direction is nearer the lead
                    float toward = Career.Bearing(spec.route[0], spec.route[Mathf.Min(spec.bombAt, spec.route.Count - 1)]);
                    float away = Mathf.Repeat(toward + 180, 360);
                    // With toward 40°, away 220° and the lead bearing 250°, the gaps are 150° and
                    // 30°, so 220° is chosen.
                    LegHeadingDeg = Mathf.Abs(Mathf.DeltaAngle(bearing, toward)) < Mathf.Abs(Mathf.DeltaAngle(bearing, away)) ? toward : away;
                }
                return;
            }
            if (_outLegSet) return;   // held for the sortie
            // Until the outbound leg latches, the takeoff heading is put back on every tick.
            LegHeadingDeg = spec.takeoffHeadingDeg;
            var point = GuidePoint;
            var outLeg = Career.Bearing(pos, point);
            // No separate outbound leg is needed when the guide point is within 300 m or already
            // lies within 60° of the takeoff course.
            if ((point - pos).HorizontalLength < 300 || Mathf.Abs(Mathf.DeltaAngle(spec.takeoffHeadingDeg, outLeg)) < 60) return;
            // The outbound leg latches only once the player is airborne and at least 30 m above
            // the ground.
            if (!Sim.player.Airborne || Sim.AltitudeAboveGround(Sim.player) < 30) return;
            // only once the player has actually turned towards the outbound leg
            if (Mathf.Abs(Mathf.DeltaAngle(Sim.player.HeadingDeg, outLeg)) > OutLegTurn) return;
            _outLegSet = true;
            LegHeadingDeg = outLeg;
        }
        /// <summary>
        /// Heading tolerance, in degrees, for the outbound leg to count as joined.
        /// </summary>
        public const float OutLegTurn = 75f;

        /// <summary>
        /// Added to a duel's time limit and subtracted from its recorded time, so the opening pass
        /// costs the player nothing.
        /// </summary>
        public const float IntroSeconds = 3.6f;   // the opening pass; then the duel starts

        /// <summary>A sortie still being flown and not won.</summary>
        bool SortieFailingIfLeft => Sim != null
            && Sim.outcome != DuelOutcome.PlayerWon
            && (State == FlowState.Duel || State == FlowState.DuelIntro || State == FlowState.DuelEnd);

        /// <summary>An Ironman sortie left underway when the game closed posts the pilot missing.</summary>
        public void SettleAnAbandonedSortie()
        {
            var c = GameSettings.Current.career;
            // All three flags must be set; sortieUnderway is written once the player is airborne
            // in Duel and cleared by CompleteDuel, so only a sortie cut off in between qualifies.
            if (c.inProgress && c.ironman && c.sortieUnderway) PostMissing(c.mission);
        }

        /// <summary>An Ironman sortie that is underway and live.</summary>
        public bool SortieAtStake => Ironman && GameSettings.Current.career.sortieUnderway && (State == FlowState.Duel || State == FlowState.DuelEnd);

        /// <summary>Call off an Ironman sortie still at stake, and take the loss on it. A sortie no longer at
        /// stake simply comes out; one with a verdict already in is completed first.</summary>
        public void AbandonSortie()
        {
            // Outside a live Ironman sortie, abandoning is an ordinary quit.
            if (!SortieAtStake) { QuitToTitle(); return; }
            // A sortie with its verdict already in is completed normally, so a win is still saved
            // and a loss is recorded through CompleteDuel; CareerEndedBy is cleared because the
            // title follows at once.
            if (Sim != null && Sim.outcome != DuelOutcome.None) { CompleteDuel(); CareerEndedBy = ""; EnterTitle(); return; }
            ForgetTheFixes();
            PostMissing(MissionIndex);
            EnterTitle();
        }

        /// <summary>
        /// Resets the saved career so CareerInProgress becomes false, and records the fate with a
        /// one-based mission number: index 2 reads "Mission 3".
        /// </summary>
        void PostMissing(int missionIndex)
        {
            CareerProgress c = GameSettings.Current.career;
            c.inProgress = false;
            c.ironman = false;
            c.sortieUnderway = false;
            c.mission = 0;
            c.fate = string.Format("Posted missing on Mission {0}. Missing, believed killed.", missionIndex + 1);
            GameSettings.Save();
        }

        public void QuitToTitle()
        {
            // Leaving while the loaders are running would strand the scene.
            if (_switchingScenery) return;   // the loaders are live; leaving now would strand the scene
            // Quitting a career sortie that has not been won throws the map fixes away and saves
            // the settings holding that change; a held career skips the save.
            if (CareerSortie && SortieFailingIfLeft) { ForgetTheFixes(); if (!CareerHeld) GameSettings.Save(); }
            _slowMoTimer = 0f;
            EnterTitle();
        }

        /// <summary>Losing focus pauses a live flight and the sound; resuming needs only the pause control.</summary>
        void OnApplicationFocus(bool focus)
        {
            if (Unattended) return;
            // Focus loss pauses only a flight or its intro, and focus returning does not unpause;
            // sound follows focus in every state.
            if (!focus && (State == FlowState.Duel || State == FlowState.DuelIntro) && !Paused)
                SetPaused(true);
            AudioListener.pause = !focus;
        }
        public void QuitGame()
        {
            Application.Quit();
        }

        void OnDestroy()
        {
            Controls?.Dispose();
            GameSettings.Changed -= OnSettingsChanged;
            if (Instance == this) Instance = null;
            // Restores normal time so a flow destroyed during pause or slow motion does not leave
            // the engine stopped.
            Time.timeScale = 1f;
        }

        /// <summary>The aircraft the camera and marks follow. On an intercept: the nearest enemy still in
        /// the fight and in the air; otherwise the nearest enemy, unless it is parked.</summary>
        public Aircraft Target
        {
            get
            {
                // No sim means no target.
                if (Sim == null) return null;
                var run = Run;
                if (run != null && run.spec.kind == MissionKind.Intercept)
                {
                    // Nearest by squared distance among enemies not destroyed, parked, on the
                    // ground or out of the run; null when none qualifies.
                    Aircraft best = null; float bestSq = float.MaxValue;
                    foreach (var f in Sim.enemies)
                        if (!f.destroyed && !f.parked && !f.onGround && !run.OutOfIt(f))
                        {
                            float d = (f.pos - Sim.player.pos).SqrLength;
                            if (d < bestSq) { best = f; bestSq = d; }
                        }
                    return best;
                }
                var nearest = Sim.NearestEnemy(Sim.player.pos);
                // A parked nearest enemy yields no target rather than falling back to the next
                // one.
                return nearest != null && nearest.parked ? null : nearest;
            }
        }
        public AircraftView TargetView
        {
            get { var a = Target; return a == null ? null : ViewOf(a); }
        }
        /// <summary>Whether the player can see the target right now.</summary>
        public bool TargetVisible { get { var t = Target; return t != null && Sim.CanSee(Sim.player, t); } }
        public bool CanSee(Aircraft enemy) => Sim != null && enemy != null && Sim.CanSee(Sim.player, enemy);

        /// <summary>The view standing for a given aircraft. Falls back to the enemy views when none is bound
        /// to it.</summary>
        public AircraftView ViewOf(Aircraft a)
        {
            for (int i = 0; i < _views.Count; i++)
                if (ReferenceEquals(_views[i].Aircraft, a)) return _views[i];
            // Aircraft with no bound view fall back to enemy2View for the second enemy and
            // enemyView otherwise, as on the title screen where the enemy is bound but not listed.
            return Sim != null && Sim.enemy2 != null && ReferenceEquals(a, Sim.enemy2) ? enemy2View : enemyView;
        }

        /// <summary>The position the guide symbol points at: home when inbound, the bombers on an escort,
        /// the lead raider on an intercept, otherwise the mission's objective.</summary>
        public Vec3 GuidePoint
        {
            get
            {
                var run = Run;
                // With no mission the guide points at the player's own position, or the origin
                // with no sim.
                if (run == null) return Sim == null ? Vec3.Zero : Sim.player.pos;
                var spec = run.spec;
                if (GuideHome) return spec.home.centre;
                if (spec.kind == MissionKind.Escort)
                {
                    // Before the bombers take off the guide points at the route's start; once they
                    // are up, at the first live bomber, and with none left it falls through to the
                    // objective.
                    if (!run.BombersUp) return spec.route[0];
                    foreach (var f in Sim.friends) if (!f.destroyed && !f.parked) return f.pos;
                }
                if (spec.kind == MissionKind.Intercept && run.RaidUp)
                {
                    var lead = run.LeadRaider;
                    if (lead != null) return lead.pos;
                }
                return spec.objective;
            }
        }

        /// <summary>Step blend for rendering: lerps between the last two physics states so motion
        /// is continuous at any display refresh rate.</summary>
        public float StepAlpha => Mathf.Clamp01((Time.time - Time.fixedTime) / Time.fixedDeltaTime);

        void SetState(FlowState s)
        {
            var previous = State;
            State = s;
            StateTime = 0f;
            // Flight input is live only in Duel, not during the intro, the end or the briefing.
            Controls.FlightEnabled = s == FlowState.Duel;
            // Latches are cleared so a press made on the previous screen does not carry into the
            // new state.
            Controls.ClearLatches();
            // The cursor is captured in the flying states while unpaused and released everywhere
            // else.
            ApplyCursor((s == FlowState.Duel || s == FlowState.DuelIntro || s == FlowState.DuelEnd) && !Paused);
            StateChanged?.Invoke(previous, s);
        }

        public void StartCareer() => StartCareer(false);

        /// <summary>Starts a new career from mission 1; Ironman makes losses end the career.</summary>
        public void StartCareer(bool ironman)
        {
            FreeDuel = false;
            CareerSortie = true;
            MissionIndex = 0;
            AirframesLost = 0;
            Victories = 0;
            RunStats = new DuelStats();
            CareerEndedBy = "";
            // A held career leaves the saved career untouched, including its Ironman flag and
            // fate.
            if (!CareerHeld) { CareerProgress c = GameSettings.Current.career; c.ironman = ironman; c.sortieUnderway = false; c.fate = ""; c.mapHoles.Clear(); }
            // Saving mission 0 marks a new career in progress straight away, so Continue can
            // resume it.
            SaveCareer(0);
            ShowLetter(Career.Dossier);  // -1: the standing brief (mission 1 only); later ones follow a result letter
        }

        public void ContinueCareer()
        {
            var progress = GameSettings.Current.career;
            // With nothing to resume, Continue starts a fresh non-Ironman career.
            if (!CareerInProgress) { StartCareer(); return; }
            FreeDuel = false;
            CareerSortie = true;
            CareerEndedBy = "";
            MissionIndex = CareerNextMission;
            AirframesLost = progress.airframesLost;
            Victories = progress.victories;
            // Run totals are rebuilt from the save so decorations and best records count the whole
            // career.
            RunStats = new DuelStats { time = progress.time, roundsFired = progress.roundsFired, roundsHit = progress.roundsHit };
            BeginMission(true);
        }

        /// <summary>The title screen: an autopiloted patrol in clear weather with the enemy parked out of sight.</summary>
        public void EnterTitle()
        {
            // Reaching the title always releases a held career, so later sorties save again.
            CareerHeld = false;
            SetPaused(false);
            Time.timeScale = 1f;
            AircraftSpecAsset player = data.playerAircraft;
            float datum = Scenery.datum;
            Look = WeatherLooks.For("clear", Scenery.winter, -1f, 0f);
            // The title enemy comes from the first campaign duel and the sim has no second enemy;
            // game rules are off for the patrol.
            Sim = new DuelSim(player.spec.Clone(), data.duels[0].aircraft.spec.Clone(), (uint)Random.Range(1, 100000), null)
            {
                terrain = Terrain,
                clouds = WeatherLibrary.Banks("clear", datum),
                weather = WeatherLibrary.Clear().Raised(datum),
                rulesEnabled = false,
                arenaRadius = data.arenaRadius,
                planar = SideViewChosen
            };
            // The player's aircraft flies an autopilot patrol with a fixed seed, and the enemy has
            // no pilot.
            Sim.playerPilot = new AcePilot(AceLibrary.Autopilot(), 11u) { patrol = true };
            Sim.enemyPilot = null;
            foreach (var b in Scenery.balloons)
                Sim.balloons.Add(new Balloon { pos = new Vec3(b.x, b.y, b.z), groundY = Terrain.HeightAt(b.x, b.z) });
            Sim.Begin(TitleAltitude + datum - 150f, 600f);
            // Placed 150 m above the Begin height, heading 90° in side view or 0° otherwise, at
            // 72% of top speed converted from km/h by dividing by 3.6: 200 km/h gives 40 per
            // second.
            Sim.player.Reset(new Vec3(-1100f, TitleAltitude + datum, 0f), Sim.planar ? 90f : 0f, 0.72f * player.spec.topSpeedKmh / 3.6f);
            Sim.enemy.onGround = true;
            // The enemy is marked on the ground far below the world so it neither flies nor shows.
            Sim.enemy.pos = new Vec3(0f, -5000f, 0f);
            // The enemy view is bound but hidden, so it is left out of the Views list.
            BindViews(player, data.duels[0].aircraft, null, false);
            FreeDuel = false;
            CareerSortie = false;
            SortieSunStart = 10f;
            SortieSunEnd = 8.6f;
            SortieExposure = 12f;
            // DuelIndex follows the saved campaign, so the title presents the next sortie to fly.
            DuelIndex = Mathf.Clamp(GameSettings.Current.campaign.inProgress ? GameSettings.Current.campaign.sortie : 0, 0, data.duels.Length - 1);
            SetState(FlowState.Title);
        }

        public void StartRun()
        {
            FreeDuel = false;
            CareerSortie = false;
            DuelIndex = 0;
            AirframesLost = 0;
            RunStats = new DuelStats();
            // Saving sortie 0 marks a new run in progress before the first duel.
            SaveProgress(0);
            BeginDuel();
        }

        public bool CampaignInProgress => GameSettings.Current.campaign.inProgress
            && GameSettings.Current.campaign.sortie < data.duels.Length;
        public int CampaignSortie => Mathf.Clamp(GameSettings.Current.campaign.sortie, 0, data.duels.Length - 1);

        public void ContinueCampaign()
        {
            var progress = GameSettings.Current.campaign;
            // With no run to resume this starts a fresh one.
            if (!CampaignInProgress) { StartRun(); return; }
            FreeDuel = false;
            CareerSortie = false;
            DuelIndex = CampaignSortie;
            AirframesLost = progress.airframesLost;
            RunStats = new DuelStats { time = progress.time, roundsFired = progress.roundsFired, roundsHit = progress.roundsHit };
            BeginDuel();
        }

        /// <summary>
        /// Created once and then rewritten for each free duel.
        /// </summary>
        DuelDefinition _freeDuel;

        /// <summary>A single duel built from a chosen scenery, weather and one or two aces. Not a campaign
        /// sortie - no progress is saved.</summary>
        public void StartFreeDuel(string scenery, string weather, string aceId, string secondAceId = null)
        {
            var ace = data.Ace(aceId);
            // A second ace is used only when given and different from the first; otherwise the
            // duel is one against one.
            var ace2 = !string.IsNullOrEmpty(secondAceId) && secondAceId != aceId ? data.Ace(secondAceId) : null;
            var look = WeatherLooks.ById(weather);
            if (_freeDuel == null) _freeDuel = ScriptableObject.CreateInstance<DuelDefinition>();
            _freeDuel.title = "FREE DUEL";
            _freeDuel.ace = ace;
            _freeDuel.aircraft = data.AircraftFor(ace);
            _freeDuel.ace2 = ace2;
            _freeDuel.aircraft2 = ace2 != null ? data.AircraftFor(ace2) : null;
            _freeDuel.pairName = "";
            // The id is read back from the looked-up scenery, and the sun and exposure come from
            // the weather look.
            _freeDuel.scenery = Sceneries.ById(scenery).id;
            _freeDuel.weather = look.id;
            _freeDuel.sunElevationStart = look.sunStart;
            _freeDuel.sunElevationEnd = look.sunEnd;
            _freeDuel.exposure = look.exposure;
            FreeDuel = true;
            CareerSortie = false;
            AirframesLost = 0;
            RunStats = new DuelStats();
            BeginDuel();
        }

        void SaveProgress(int nextSortie)
        {
            // Free duels save nothing.
            if (FreeDuel) return;
            CampaignProgress c = GameSettings.Current.campaign;
            // nextSortie equal to the duel count marks the run finished; the stored sortie is
            // clamped to the count rather than the last index.
            c.inProgress = nextSortie < data.duels.Length;
            c.sortie = Mathf.Clamp(nextSortie, 0, data.duels.Length);
            c.time = RunStats.time;
            c.roundsFired = RunStats.roundsFired;
            c.roundsHit = RunStats.roundsHit;
            c.airframesLost = AirframesLost;
            GameSettings.Save();
        }

        void BeginDuel()
        {
            if (_switchingScenery) return;   // one switch at a time; the async load is not re-entrant
            Scenery wanted = Sceneries.ById(CurrentDuel.scenery);
            if (wanted.sceneName != Scenery.sceneName) { StartCoroutine(SwitchScenery(wanted, BeginDuelNow)); return; }
            Scenery = wanted;
            BeginDuelNow();
        }

        /// <summary>
        /// Hides every view, shows the loading state for one frame, unloads the old scene, loads
        /// the new one additively and frees unused assets before calling then; a slow-motion end
        /// must not leak into the next duel.
        /// </summary>
        IEnumerator SwitchScenery(Scenery to, System.Action then)
        {
            // The flag blocks BeginDuel, BeginMission and QuitToTitle until the load has finished.
            _switchingScenery = true;
            SetPaused(false);
            Time.timeScale = 1f;   // a slow-motion end must not leak into the next duel
            _slowMoTimer = 0f;
            // hide the views until the new sim is bound
            playerView.gameObject.SetActive(false);
            enemyView.gameObject.SetActive(false);
            if (enemy2View != null) enemy2View.gameObject.SetActive(false);
            foreach (var v in _extraViews) v.gameObject.SetActive(false);
            SetState(FlowState.Loading);
            yield return null;   // one presented frame behind the loading panel
            var old = SceneManager.GetSceneByName(Scenery.sceneName);
            // Terrain is swapped to the target scenery's height function before the old scene
            // goes, so anything sampling terrain meanwhile reads the new map.
            Terrain = new FuncTerrain(to.height);
            if (old.IsValid() && old.isLoaded) yield return SceneManager.UnloadSceneAsync(old);
            // Scenery is assigned before the new scene loads, so SceneryChanged listeners fire
            // during the switch.
            Scenery = to;
            yield return SceneManager.LoadSceneAsync(to.sceneName, LoadSceneMode.Additive);
            // release the outgoing scene's assets
            yield return Resources.UnloadUnusedAssets();
            // The flag is cleared before the callback, so the Now method it runs is not turned
            // away.
            _switchingScenery = false;
            then();
        }

        /// <summary>Full flight-model fidelity is the top difficulty level's.</summary>
        public bool FullModelFor(int level) => data != null && level >= data.difficulties.Length - 1;

        public bool FullModel => Sim != null && Sim.player != null && Sim.player.fullModel;

        void BeginDuelNow()
        {
            SetPaused(false);
            Time.timeScale = 1f;   // never carry slow-mo forward
            DuelDefinition duel = CurrentDuel;
            int level = Mathf.Clamp(GameSettings.Current.difficulty, 0, data.difficulties.Length - 1);
            var difficulty = data.difficulties[level];
            CuesShown = CuesFor(level) || DebugCuesAlways;
            float datum = Scenery.datum;
            // Duels pass -1 for the mist top, so they never have mist.
            Look = WeatherLooks.For(duel.weather, Scenery.winter, -1, datum);
            SortieSunStart = duel.sunElevationStart;
            SortieSunEnd = duel.sunElevationEnd;
            SortieExposure = duel.exposure;
            Sim = new DuelSim(data.playerAircraft.spec.Clone(), duel.aircraft.spec.Clone(), (uint)Random.Range(1, 1000000),
                                    duel.Pair ? duel.aircraft2.spec.Clone() : null)
            {
                terrain = Terrain,
                clouds = WeatherLibrary.Banks(duel.weather, datum),
                weather = WeatherLibrary.ById(duel.weather).Raised(datum),
                timeLimit = (duel.Pair ? data.pairTimeLimit : duel.timeLimit) + IntroSeconds,
                arenaRadius = data.arenaRadius,
                victoryDelay = 3f,
                planar = SideViewChosen,
                pairBothAttack = level >= data.difficulties.Length - 1
            };
            // Each duel gets a fresh clone of the ace's profile and a fresh seed, both scaled by
            // the chosen difficulty.
            _enemyPilot = new AcePilot(duel.ace.profile.Clone(), (uint)Random.Range(1, 1000000))
            {
                difficultyAim = difficulty.aimErrorScale,
                difficultyReaction = difficulty.reactionScale
            };
            Sim.enemyPilot = _enemyPilot;
            if (duel.Pair)
            {
                // a second, independently seeded ace at the same difficulty
                Sim.enemy2Pilot = new AcePilot(duel.ace2.profile.Clone(), (uint)Random.Range(1, 1000000))
                {
                    difficultyAim = difficulty.aimErrorScale,
                    difficultyReaction = difficulty.reactionScale
                };
            }
            // Null means the player's input flies the aircraft; autoplay uses the autopilot with a
            // fixed seed.
            Sim.playerPilot = _autoplay ? new AcePilot(AceLibrary.Autopilot(), 5u) : null;
            foreach (var b in Scenery.balloons)
                Sim.balloons.Add(new Balloon { pos = new Vec3(b.x, b.y, b.z), groundY = Terrain.HeightAt(b.x, b.z) });
            Sim.Begin(Scenery.duelAltitude, duel.separation);
            Sim.player.damageTakenScale = difficulty.playerDamageScale;
            Sim.player.stallAssist = difficulty.stallAssist;
            Sim.player.fullModel = FullModelFor(level);
            Sim.player.aimAssistConeDeg = AimAssist.ConeForSkill(level);
            // The second enemy view is passed only for a pair, so BindViews hides it otherwise.
            BindViews(data.playerAircraft, duel.aircraft, duel.Pair ? duel.aircraft2 : null, true);
            LastOutcome = DuelOutcome.None;
            SetState(FlowState.DuelIntro);
        }

        /// <summary>Restart the current setup without the result/briefing flow in between. Counts as a lost
        /// airframe when asked to. Never during the run result or a letter, and never on a live Ironman
        /// sortie.</summary>
        public void RestartDuel(bool countsAsLoss)
        {
            if (CareerSortie)
            {
                // No restart from a letter or the run result.
                if (State == FlowState.Letter || State == FlowState.RunResult) return;
                // A live Ironman sortie cannot be restarted.
                if (Ironman && (State == FlowState.Duel || State == FlowState.DuelIntro || State == FlowState.DuelEnd)) return;
                // Counted as a loss, the retry throws away the map fixes and saves the career at
                // the same mission; a held career saves nothing.
                if (countsAsLoss) { AirframesLost++; ForgetTheFixes(); SaveCareer(MissionIndex); }
                BeginMission(false);
                return;
            }
            // SaveProgress does nothing for a free duel, so only the airframe count changes there.
            if (countsAsLoss) { AirframesLost++; SaveProgress(DuelIndex); }
            BeginDuel();
        }

        /// <summary>
        /// Shown after the letter that follows the last mission, and followed by the run result.
        /// </summary>
        const int FinalLetter = Career.Epilogue;

        public void Continue()
        {
            if (CareerSortie)
            {
                switch (State)
                {
                    case FlowState.Briefing: TakeOff(); break;
                    case FlowState.DuelResult:
                        // A career ended by an Ironman loss goes back to the title.
                        if (CareerEndedBy.Length > 0) { CareerEndedBy = ""; EnterTitle(); break; }
                        // A win shows the letter that follows the mission; a loss retries the same
                        // mission without a briefing.
                        if (LastOutcome == DuelOutcome.PlayerWon) ShowLetter(Career.LetterAfter(MissionIndex));
                        else BeginMission(false);
                        break;
                    case FlowState.Letter:
                        // Letters chain as Dossier, then Prologue, then mission 1 with briefing;
                        // after the last mission's letter comes FinalLetter and then the run
                        // result; any other letter advances to the next mission's briefing.
                        if (LetterIndex == Career.Dossier) ShowLetter(Career.Prologue);
                        else if (LetterIndex == Career.Prologue) BeginMission(true);
                        else if (LetterIndex == FinalLetter) SetState(FlowState.RunResult);
                        else if (LastMission) ShowLetter(FinalLetter);
                        else { MissionIndex++; BeginMission(true); }
                        break;
                    case FlowState.RunResult: EnterTitle(); break;
                }
                return;
            }

            // Outside a career, Continue acts only on DuelResult and RunResult; any other state is
            // left as it is.
            if (State == FlowState.DuelResult)
            {
                // Free duels replay the same setup whatever the outcome.
                if (FreeDuel) { BeginDuel(); return; }
                if (LastOutcome == DuelOutcome.PlayerWon)
                {
                    // A win advances to the next duel, or to the run result after the last one; a
                    // loss replays the same duel.
                    if (DuelIndex + 1 < data.duels.Length)
                    {
                        DuelIndex++;
                        BeginDuel();
                    }
                    else SetState(FlowState.RunResult);
                }
                else BeginDuel();
            }
            else if (State == FlowState.RunResult)
            {
                StartRun();
            }
        }

        void ConcludeRun()
        {
            // The Cross needs no lost airframes and a total time under dfcTimeLimit; the Military
            // Cross needs at most mcAirframes lost. With mcAirframes 2, one loss gives the
            // Military Cross and three give Mentioned in Despatches.
            Decoration = AirframesLost == 0 && RunStats.time < data.dfcTimeLimit
                ? "Distinguished Flying Cross"
                : AirframesLost <= data.mcAirframes ? "Military Cross" : "Mentioned in Despatches";

            BestResult best = GameSettings.Current.campaignBest;
            int rank = Rank(Decoration);
            int bestRank = Rank(best.decoration);
            // A run beats the stored best by outranking it, or at equal rank by a shorter total
            // time.
            NewBest = !best.exists || rank > bestRank
                || (rank == bestRank && RunStats.time < best.totalTime);
            if (NewBest)
            {
                best.exists = true;
                best.totalTime = RunStats.time;
                best.roundsFired = RunStats.roundsFired;
                best.roundsHit = RunStats.roundsHit;
                best.airframesLost = AirframesLost;
                best.decoration = Decoration;
            }
            // Saving sortie duel count marks the run finished and writes the settings, best record
            // included.
            SaveProgress(data.duels.Length);
        }

        void ConcludeCareer()
        {
            // The career Cross needs no lost airframes and has no time condition.
            Decoration = AirframesLost == 0
                ? "Distinguished Flying Cross"
                : AirframesLost <= data.mcAirframes ? "Military Cross" : "Mentioned in Despatches";

            BestResult best = GameSettings.Current.careerBest;
            int rank = Rank(Decoration);
            int bestRank = Rank(best.decoration);
            // Ties at equal rank go to fewer lost airframes rather than to time.
            NewBest = !best.exists || rank > bestRank
                || (rank == bestRank && AirframesLost < best.airframesLost);
            if (NewBest)
            {
                best.exists = true;
                best.totalTime = RunStats.time;
                best.roundsFired = RunStats.roundsFired;
                best.roundsHit = RunStats.roundsHit;
                best.airframesLost = AirframesLost;
                best.decoration = Decoration;
            }
            // Saving at the mission count marks the career finished, so CareerInProgress turns
            // false.
            SaveCareer(Career.Missions.Length);
        }

        /// <summary>
        /// Any other text, the empty string included, ranks 0, so any decoration outranks a best
        /// record that has none.
        /// </summary>
        static int Rank(string decoration)
        {
            switch (decoration)
            {
                case "Distinguished Flying Cross": return 3;
                case "Military Cross": return 2;
                case "Mentioned in Despatches": return 1;
                default: return 0;
            }
        }

        /// <param name="showEnemy">False parks the enemy off-screen during the pre-duel flyover.</param>
        void BindViews(AircraftSpecAsset player, AircraftSpecAsset enemy, AircraftSpecAsset enemy2, bool showEnemy)
        {
            _views.Clear();
            playerView.Bind(Sim.player, player, true);
            // The enemy is bound even when hidden, so the title still has a view behind the enemy
            // for ViewOf.
            enemyView.Bind(Sim.enemy, enemy, false);
            enemyView.gameObject.SetActive(showEnemy);
            // A pair view needs a visible enemy, a second spec, a second sim enemy and an assigned
            // view; if any is missing, enemy2View is hidden.
            bool pair = showEnemy && enemy2 != null && Sim.enemy2 != null && enemy2View != null;
            if (pair) enemy2View.Bind(Sim.enemy2, enemy2, false);
            if (enemy2View != null) enemy2View.gameObject.SetActive(pair);
            playerView.gameObject.SetActive(true);
            _views.Add(playerView);
            if (showEnemy) _views.Add(enemyView);
            if (pair) _views.Add(enemy2View);
            // Pooled views belong only to career sorties, so duels and the title hide them all.
            foreach (var v in _extraViews) v.gameObject.SetActive(false);
        }

        void OnSettingsChanged()
        {
            // Only a change between side view and 3D matters; if the sim already matches, any
            // pending switch is dropped.
            if (Sim == null || Sim.planar == SideViewChosen) { _modeSwitchPending = false; return; }
            if (State == FlowState.Title) { EnterTitle(); return; }    // cheap; rebuilds the title world
            // Update later restarts a running duel in the new mode with no airframe lost; career
            // sorties are left in their own mode.
            _modeSwitchPending = true;                               // applied in Update when not paused
        }

        void OnPausePressed()
        {
            // Pause does nothing while loading or on a letter.
            if (State == FlowState.Loading || State == FlowState.Letter) return;
            // In flight, its intro or the briefing the key toggles pause; elsewhere it can only
            // unpause.
            bool wasFlying = State == FlowState.Duel || State == FlowState.DuelIntro || State == FlowState.Briefing;
            if (wasFlying) SetPaused(!Paused);
            else if (Paused) SetPaused(false);
        }

        public void SetPaused(bool paused)
        {
            if (Paused == paused) return;
            Paused = paused;
            // Unpausing returns to 0.4 while the kill cam still has time left, and to 1 otherwise.
            Time.timeScale = paused ? 0f : _slowMoTimer > 0f ? 0.4f : 1f;
            ApplyCursor(
                (State == FlowState.Duel || State == FlowState.DuelIntro || State == FlowState.DuelEnd) && !paused);
            Controls.ClearLatches();
            PauseChanged?.Invoke(paused);
        }

        static void ApplyCursor(bool capture)
        {
            // Unattended runs never capture the cursor.
            if (Unattended) capture = false;   // no window to release into in batchmode
            Cursor.visible = !capture;
            Cursor.lockState = capture ? CursorLockMode.Locked : CursorLockMode.None;
        }

        void FixedUpdate()
        {
            if (Sim == null || Paused || State == FlowState.Loading) return;
            // The world waits while the briefing is read; other states, results included, keep
            // stepping unless paused or loading.
            if (State == FlowState.Briefing) return;   // the world waits while the briefing is read

            // Previous poses are stored before the step so StepAlpha can blend each active view
            // from them to the new state.
            for (int i = 0; i < _views.Count; i++)
                if (_views[i].gameObject.activeSelf) _views[i].StorePrevious();

            ControlInput input = Controls.Read(Sim != null ? Sim.player.throttle : -1f);
            Sim.Step(Time.fixedDeltaTime, in input);
            // On career sorties, aircraft visibility and the leg heading are refreshed after every
            // tick.
            if (CareerSortie) { ShowWhoIsThere(); UpdateLeg(); }

            var events = Sim.events;
            // Events are dispatched before Stepped, so Stepped listeners see a tick already
            // reported.
            for (int i = 0; i < events.Count; i++) SimEventRaised?.Invoke(events[i]);
            Stepped?.Invoke();
        }

        void Update()
        {
            // Unscaled so slow motion does not stretch state timers; zero while paused.
            StateTime += Time.unscaledDeltaTime * (Paused ? 0f : 1f);
            if (Sim == null) return;
            // Deferred view-mode switch: never while paused.
            if (_modeSwitchPending && !Paused)
            {
                _modeSwitchPending = false;
                if (!CareerSortie && Sim.planar != SideViewChosen)
                    if (State == FlowState.Duel || State == FlowState.DuelIntro || State == FlowState.DuelEnd) { BeginDuel(); return; }
            }

            switch (State)
            {
                case FlowState.DuelIntro:
                    // Measured in sim time, so pausing holds the intro.
                    if (Sim.time >= IntroSeconds) SetState(FlowState.Duel);
                    break;
                case FlowState.Briefing:
                    if (_autoplay)
                    {
                        _autoplayTimer += Time.unscaledDeltaTime;
                        // Autoplay takes off after 2.5 unscaled seconds of briefing.
                        if (_autoplayTimer > 2.5f) { _autoplayTimer = 0f; TakeOff(); }
                    }
                    break;
                case FlowState.Duel:
                    // Ironman: the sortie is recorded as underway once airborne, so a quit from here counts
                    // as lost
                    if (Ironman && !GameSettings.Current.career.sortieUnderway && Sim.player.Airborne)
                    {
                        GameSettings.Current.career.sortieUnderway = true;
                        GameSettings.Save();
                    }
                    // The fight continues until an outcome exists, except that a non-career duel
                    // also ends its fight as soon as the enemy is down.
                    if ((CareerSortie || !Sim.EnemyDown) && Sim.outcome == DuelOutcome.None) break;
                    // Reduced motion, or a won career sortie, skips the slow-motion kill cam.
                    bool instant = GameSettings.Current.reducedMotion || (CareerSortie && Sim.outcome == DuelOutcome.PlayerWon);
                    _slowMoTimer = instant ? 0f : KillCamSeconds;
                    // Slow motion is not applied while paused; SetPaused restores 0.4 on resume
                    // while the timer runs.
                    if (!instant && !Paused) Time.timeScale = 0.4f;
                    SetState(FlowState.DuelEnd);
                    break;
                case FlowState.DuelEnd:
                    if (_slowMoTimer > 0f)
                    {
                        _slowMoTimer -= Time.unscaledDeltaTime;   // unscaled: slow-mo must not stretch itself
                        // The time scale returns to 1 only when not paused.
                        if (_slowMoTimer <= 0f && !Paused) Time.timeScale = 1f;
                    }
                    // The result appears once an outcome exists, the kill cam is over and DuelEnd
                    // has lasted 1.2 s after a win or 3.5 s otherwise.
                    if (Sim.outcome != DuelOutcome.None
                        && StateTime > (Sim.outcome == DuelOutcome.PlayerWon ? 1.2f : 3.5f) && _slowMoTimer <= 0f)
                        CompleteDuel();
                    break;
                case FlowState.DuelResult:
                case FlowState.RunResult:
                case FlowState.Letter:
                    if (_autoplay)
                    {
                        _autoplayTimer += Time.unscaledDeltaTime;
                        // Autoplay steps through results and letters every 2.5 s.
                        if (_autoplayTimer > 2.5f) { _autoplayTimer = 0f; Continue(); }
                    }
                    break;
            }
        }

        /// <summary>Record the outcome and move on to the result screen.</summary>
        void CompleteDuel()
        {
            // Normal time is restored before any result is shown.
            Time.timeScale = 1f;
            LastOutcome = Sim.outcome;
            LastPlayerCause = Sim.player.cause;
            LastDuelStats = new DuelStats
            {
                time = Mathf.Max(0f, Sim.time - (CareerSortie ? 0f : IntroSeconds + (LastOutcome == DuelOutcome.PlayerWon ? 3f : 0f))),
                roundsFired = Sim.player.roundsFired,
                roundsHit = Sim.player.roundsHit
            };
            RunStats.time += LastDuelStats.time;
            RunStats.roundsFired += LastDuelStats.roundsFired;
            RunStats.roundsHit += LastDuelStats.roundsHit;

            bool won = LastOutcome == DuelOutcome.PlayerWon;
            // The sortie is no longer underway, so a quit from the result screen does not post the
            // pilot missing.
            if (CareerSortie && !CareerHeld) GameSettings.Current.career.sortieUnderway = false;
            if (CareerSortie && Sim.mission != null)
            {
                // A career sortie costs an airframe if the plane was destroyed, wrecked or
                // captured, or on any loss not marked as down elsewhere; outside a career only a
                // loss costs one.
                if (Sim.player.destroyed || Sim.player.wrecked || Sim.mission.failReason == "captured"
                    || (!won && !Sim.mission.downElsewhere))
                    AirframesLost++;
            }
            else if (!won) AirframesLost++;

            if (CareerSortie)
            {
                LastFailReason = Sim.mission != null ? Sim.mission.failReason : "";
                LastTwist = Sim.mission != null && Sim.mission.twistShown ? Sim.mission.spec.twist : Barnstormer.Flight.Twist.None;
                LastBombersLost = Sim.mission == null ? 0
                    : Sim.mission.spec.kind == MissionKind.Intercept ? Sim.mission.wingmenLost : Sim.mission.bombersLost;
                LastVictories = 0;
                // Victories count only enemies destroyed while not parked.
                foreach (var e in Sim.enemies) if (e.destroyed && !e.parked) LastVictories++;
                // a loss throws the fixed map away
                if (!won) ForgetTheFixes();
                if (won)
                {
                    Victories += LastVictories;
                    // A win on the last mission concludes the career; otherwise the next mission
                    // is saved as the resume point.
                    if (LastMission) ConcludeCareer();
                    else SaveCareer(MissionIndex + 1);
                }
                else if (Ironman && (LastFailReason == "lost" || LastFailReason == "captured"))
                {
                    // Ironman: being killed or taken prisoner ends the career
                    CareerEndedBy = LastFailReason;
                    // The career is reset as in PostMissing, with the fate naming death or capture
                    // on the one-based mission.
                    CareerProgress c = GameSettings.Current.career;
                    c.inProgress = false;
                    c.ironman = false;
                    c.mission = 0;
                    c.sortieUnderway = false;
                    c.fate = LastFailReason == "captured"
                        ? string.Format("Taken prisoner on Mission {0}.", MissionIndex + 1)
                        : string.Format("Killed in action on Mission {0}.", MissionIndex + 1);
                    GameSettings.Save();
                }
                else
                {
                    SaveCareer(MissionIndex);   // mid-mission restart progress
                }
            }
            else if (!FreeDuel)
            {
                // On a win, the next start from the title presents the next sortie.
                if (won && LastSortie) ConcludeRun();
                else SaveProgress(won ? DuelIndex + 1 : DuelIndex);
            }

            // The autoplay timer restarts so the result gets its full 2.5 s.
            _autoplayTimer = 0;
            SetState(FlowState.DuelResult);
        }

        readonly System.Collections.Generic.List<AircraftView> _views = new System.Collections.Generic.List<AircraftView>();
        /// <summary>
        /// Pooled views are kept across sorties and only hidden, never destroyed.
        /// </summary>
        readonly System.Collections.Generic.List<AircraftView> _extraViews = new System.Collections.Generic.List<AircraftView>();
        /// <summary>
        /// Start-up terrain before any scenery switch; SwitchScenery replaces it.
        /// </summary>
        ITerrain _terrain = new FuncTerrain(WorldLayout.Height);
        Barnstormer.Flight.IGround _ground;
        AcePilot _enemyPilot;
        bool _switchingScenery;
        float _slowMoTimer;
        Scenery _scenery = Sceneries.WesternFront;
        bool _autoplay;
        float _autoplayTimer;
        bool _modeSwitchPending;
        /// <summary>
        /// Starts true, so a mission begun before any call sets it opens with a briefing.
        /// </summary>
        bool _briefFirst = true;
        /// <summary>
        /// A separate unseeded generator for twists, apart from Unity's Random used for sim seeds.
        /// </summary>
        readonly System.Random _twistDice = new System.Random();

        // Debug affordances driven by the automated checks, not by players.
        public static System.Nullable<Barnstormer.Flight.Twist> DebugTwist;
        /// <summary>
        /// Set in Awake from the command line and read statically by ApplyCursor.
        /// </summary>
        public static bool Unattended { get; private set; }
        public static bool SideViewChosen => GameSettings.Current.flightMode == FlightMode.SideView;
        public bool SideView => Sim != null && Sim.planar;
        public static bool DebugCuesAlways;
        public static string DebugLandAt = "";
        public static bool DebugCrashOnReturn;
        /// <summary>
        /// Jumps to a duel with fresh totals; nothing is saved until the duel ends.
        /// </summary>
        public void DebugJumpToDuel(int index)
        {
            FreeDuel = false;
            CareerSortie = false;
            AirframesLost = 0;
            RunStats = new DuelStats();
            DuelIndex = Mathf.Clamp(index, 0, data.duels.Length - 1);
            BeginDuel();
        }

        public void DebugStartMission(int index, bool briefing = false)
        {
            FreeDuel = false;
            CareerSortie = true;
            AirframesLost = 0;
            Victories = 0;
            RunStats = new DuelStats();
            // The index is clamped to a real mission.
            MissionIndex = Mathf.Clamp(index, 0, Career.Missions.Length - 1);
            BeginMission(briefing);
        }

        /// <summary>Hands-on inspection: start the mission but hold the career - however the sortie ends,
        /// nothing is saved. The flag is cleared on returning to the title.</summary>
        public void DebugTryMission(int index, bool briefing = true)
        {
            DebugStartMission(index, briefing);
            // No step of starting a mission reads CareerHeld, and every save path checks it later,
            // so setting it after the start is in time.
            CareerHeld = true;
        }

        /// <summary>The altimeter's datum: the home field's height on a career sortie, 0 otherwise.</summary>
        public float AltimeterZero
        {
            get
            {
                // Outside a career mission the altimeter reads from 0.
                if (!CareerSortie || Sim == null || Sim.mission == null) return 0f;
                return Sim.mission.spec.home.centre.y;
            }
        }

        public void DebugShowLetter(int index)
        {
            CareerSortie = true;
            // The index is clamped between Dossier and the last letter, and CareerSortie is set so
            // Continue follows the career letter chain.
            ShowLetter(Mathf.Clamp(index, Career.Dossier, Career.Letters.Length - 1));
        }
    }
}
