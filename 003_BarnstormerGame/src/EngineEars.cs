/*
 * Chooses which aircraft engine to listen to and synthesises that engine's sound.
 * EngineEars.Choose picks an index from a distance table, keeping the current choice unless
 * another becomes clearly nearer, and never returning the excluded index. EngineSynth generates
 * samples in OnAudioFilterRead on the audio thread. It reads volatile targets written elsewhere
 * and glides its own state toward them sample by sample. It also records callback timing into
 * shared static counters.
 */
using UnityEngine;

namespace Barnstormer.Game
{
    // Picks the nearest aircraft to be heard, with hysteresis: the one already heard is kept while it is
    // no more than Keep times as far as the second nearest.
    public static class EngineEars
    {
        public const float Keep = 1.35f;

        /// <summary>
        /// Infinite distances mark absent entries; returns −1 if none is finite. Example: distances
        /// [10, 12], present 1, so the rival is 10 × 1.35 = 13.5 and 12 ≤ 13.5 keeps 1. At 14, best
        /// index 0 is chosen.
        /// </summary>
        public static int Choose(int present, int other, float[] distances, int count)
        {
            int best = -1, second = -1;
            for (int i = 0; i < count; i++) if (!float.IsInfinity(distances[i]))
            {
                if (best < 0 || distances[i] < distances[best]) { second = best; best = i; }
                else if (second < 0 || distances[i] < distances[second]) second = i;
            }
            if (best < 0) return -1;
            // The rival is the nearest other than the present one; with only one candidate, the
            // rival is the best distance itself, so the present one is kept if it lies within
            // 1.35 times that.
            float rival = (present == best && second >= 0 ? distances[second] : distances[best]) * Keep;
            if (present >= 0 && present < count && !float.IsInfinity(distances[present]) && present != other
                && distances[present] <= rival) return present;
            // When the nearest is the excluded index, the second nearest is returned, which may be
            // −1.
            return best != other ? best : second;
        }
    }

    // The engine's sound, synthesised in code with no audio assets.
    [RequireComponent(typeof(AudioSource))]
    public sealed class EngineSynth : MonoBehaviour
    {
        /// <summary>
        /// Shared by all instances and started when the class loads; the 8-second warm-up checks
        /// read it.
        /// </summary>
        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Written from the audio thread. Callbacks counts calls from every instance and is not
        /// cleared by ResetTiming.
        /// </summary>
        public static int Callbacks;
        public static int LateCallbacks;
        public static float WorstGapMs;
        public static float WorstWorkShare;
        /// <summary>
        /// Only the first instance to wake measures gaps between callbacks.
        /// </summary>
        private static EngineSynth _timed;
        public static void ResetTiming() { LateCallbacks = 0; WorstGapMs = 0f; WorstWorkShare = 0f; }
        private long _lastTicks;

        /// <summary>
        /// Set by other code; each callback copies them once into locals, so the whole buffer uses
        /// one consistent set.
        /// </summary>
        public volatile float targetRpm = 500f;
        public volatile float targetLoad = 0.5f;
        public volatile int cylinders = 9;
        public volatile bool rotary = true;
        public volatile float targetGain;
        public volatile float targetPan;
        public volatile float sputter;
        /// <summary>
        /// When set, rpm, load and pan jump to their targets instead of gliding. Gain still glides.
        /// The audio thread clears the flag.
        /// </summary>
        public volatile bool snap;
        public float CurrentGain => _gain;
        private float _rpm = 500f;
        private float _load = 0.5f;
        private double _phaseFire, _phaseCycle, _phaseProp;
        private float _misfire = 1f;
        /// <summary>
        /// Xorshift state must stay non-zero, since zero maps to zero forever.
        /// </summary>
        private uint _seed = 2463534242u;
        private float _gain, _pan, _noiseLp, _noiseLp2;
        private float _sampleRate = 48000f;

        private void Awake()
        {
            if (_timed == null) _timed = this;
            // Cached here because the callback reads only this field.
            _sampleRate = AudioSettings.outputSampleRate;
            var source = GetComponent<AudioSource>();
            // With no clip the source plays nothing itself; the synth adds its samples into the
            // buffer the filter receives.
            source.clip = null;
            source.loop = true;
            source.spatialBlend = 0f;
            source.playOnAwake = true;
            source.volume = 1f;
            source.Play();
        }

        private float Noise()
        {
            _seed ^= _seed << 13; _seed ^= _seed >> 17; _seed ^= _seed << 5;
            // The low 16 bits map to the range −1 up to just under 1.
            return (_seed & 0xFFFF) / 32768f - 1f;
        }

        private void OnAudioFilterRead(float[] data, int channels)
        {
            float fs = _sampleRate;       // the audio thread must not touch UnityEngine.Time
            Callbacks++;
            bool timed = ReferenceEquals(_timed, this);
            long now = Clock.ElapsedTicks;
            if (timed)
            {
                // Skips the first callback and the first 8 seconds.
                if (_lastTicks != 0 && Clock.ElapsedMilliseconds > 8000)
                {
                    float gapMs = (now - _lastTicks) * 1000f / System.Diagnostics.Stopwatch.Frequency;
                    // Example: a 2048-float stereo buffer at 48 kHz is 1024 frames, or 21.3 ms, so
                    // a gap over 53.3 ms counts as late.
                    float nominal = 1000f * (data.Length / Mathf.Max(1, channels)) / fs;
                    if (gapMs > 2.5f * nominal) LateCallbacks++;
                    if (gapMs > WorstGapMs) WorstGapMs = gapMs;
                }
                _lastTicks = now;
            }
            int cyl = Mathf.Max(1, cylinders);
            bool rot = rotary;
            float tRpm = targetRpm, tLoad = targetLoad, tGain = targetGain, tPan = targetPan;
            float sput = sputter;
            if (snap) { _rpm = tRpm; _load = tLoad; _pan = tPan; snap = false; }
            int frames = data.Length / channels;
            for (int n = 0; n < frames; n++)
            {
                // One-pole glides. Rpm's time constant is 1/0.00025 = 4000 samples (83 ms at 48
                // kHz); gain's is 1250 samples (26 ms).
                _rpm += (tRpm - _rpm) * 0.00025f;
                _load += (tLoad - _load) * 0.0005f;
                _gain += (tGain - _gain) * 0.0008f;
                _pan += (tPan - _pan) * 0.0008f;
                float crank = _rpm / 60f;                 // turns per second
                float fireRate = crank * cyl * 0.5f;      // four-stroke: each cylinder fires every other turn
                double oldFire = _phaseFire;
                _phaseFire += fireRate / fs;
                // Wrapping by a single subtraction holds while fireRate stays below the sample
                // rate.
                if (_phaseFire >= 1.0) _phaseFire -= 1.0;
                // The cycle phase runs at half crank speed, one full four-stroke cycle; the
                // propeller phase runs at twice crank speed.
                _phaseCycle += crank * 0.5f / fs;
                if (_phaseCycle >= 1.0) _phaseCycle -= 1.0;
                _phaseProp += crank * 2f / fs;
                if (_phaseProp >= 1.0) _phaseProp -= 1.0;
                if (_phaseFire < oldFire)                 // new firing event: roll the misfire dice
                {
                    // Normal firings vary between 0.86 and 1. While sputtering, a firing drops to
                    // 0.1 with probability sput × 0.7, so 70% at sputter 1.
                    _misfire = 0.86f + 0.14f * (Noise() * 0.5f + 0.5f);
                    if (sput > 0f && Noise() * 0.5f + 0.5f < sput * 0.7f) _misfire = 0.1f;
                }
                float ph = (float)_phaseFire * Mathf.PI * 2f;
                float c0 = Mathf.Sin(ph);
                // Example: 1200 rpm with 9 cylinders fires at 90 Hz. The rotary flag raises the
                // 4th to 6th harmonics and the upper group.
                float harm = c0
                             + 0.62f * Mathf.Sin(2f * ph + 0.4f)
                             + 0.40f * Mathf.Sin(3f * ph + 1.1f)
                             + (rot ? 0.34f : 0.18f) * Mathf.Sin(4f * ph + 0.3f)
                             + (rot ? 0.24f : 0.08f) * Mathf.Sin(5f * ph + 2.0f)
                             + (rot ? 0.16f : 0.04f) * Mathf.Sin(6f * ph + 0.9f)
                             + (0.30f * Mathf.Sin(7f * ph + 0.5f) + 0.24f * Mathf.Sin(8f * ph + 1.7f)
                                + 0.18f * Mathf.Sin(10f * ph + 0.2f) + 0.12f * Mathf.Sin(12f * ph + 2.4f))
                                * (rot ? 1f : 0.7f) * (0.4f + 0.6f * _load); // rich intake raises the upper notes
                // Cycle-rate swell, plus a third-order ripple.
                float boom = 1f + (rot ? 0.22f : 0.3f) * Mathf.Sin((float)_phaseCycle * Mathf.PI * 2f)
                             + 0.10f * Mathf.Sin((float)_phaseCycle * Mathf.PI * 6f + 1.3f);
                float gate = 0.5f + 0.5f * Mathf.Sin(ph - 0.6f);   // exhaust-valve noise during the firing window
                float nse = Noise();
                _noiseLp += (nse - _noiseLp) * 0.18f;
                // Subtracting the slower low-pass from the faster one leaves a noise band between
                // their cut-offs.
                _noiseLp2 += (_noiseLp - _noiseLp2) * 0.06f;       // band-pass the valve hiss
                float valve = (_noiseLp - _noiseLp2) * (0.4f + 0.6f * gate);
                float ph2 = (float)_phaseProp * Mathf.PI * 2f;
                float prop = Mathf.Sin(ph2) + 0.45f * Mathf.Sin(2f * ph2 + 0.7f) + 0.2f * Mathf.Sin(3f * ph2);
                float mix = harm * boom * _misfire * (0.3f + 0.7f * _load) * 0.42f
                            + prop * (0.25f + 0.25f * _load) + valve * (0.35f + 0.9f * _load);
                mix *= _gain;
                // Keeps |output| below 1/0.6 ≈ 1.67. For example, a mix of 1 becomes 0.625.
                mix /= 1f + Mathf.Abs(mix) * 0.6f;                 // soft-knee safety
                // Equal-power pan: pan −1 sends everything left, and pan 0 gives 0.707 to each
                // side.
                float left = mix * Mathf.Sqrt(0.5f * (1f - _pan));
                float right = mix * Mathf.Sqrt(0.5f * (1f + _pan));
                int baseIdx = n * channels;
                // Mono takes the centre-pan level. With more than two channels, only the first two
                // of each frame are written.
                if (channels == 1) data[baseIdx] += mix * 0.707f;
                else { data[baseIdx] += left; data[baseIdx + 1] += right; }
            }
            // Every instance updates this, not only the timed one. The share is compute time since
            // `now` divided by the buffer's playing time.
            if (Clock.ElapsedMilliseconds > 8000)
            {
                float budgetMs = 1000f * frames / fs;
                float share = (Clock.ElapsedTicks - now) * 1000f / System.Diagnostics.Stopwatch.Frequency / budgetMs;
                if (share > WorstWorkShare) WorstWorkShare = share;
            }
        }
    }
}
