using UnityEngine;
using Barnstormer.Flight;

namespace Barnstormer.Game
{
    // A crew member, animated from the aircraft's state. The head watches what is
    // close enough or else looks about, leans against the bank and sinks under load;
    // the torso leans with the stick and the bank and shakes in a stall, with the
    // engine and in a storm; the scarf streams in the airflow and flutters; the gun
    // trains on what is watched; and the dead slump.
    public sealed class CrewAnimator : MonoBehaviour
    {
        public Transform head;
        public Transform body;
        public Transform scarfRoot;
        // From the neck out along the tail, each end the child of the one before.
        [Tooltip("The links of the scarf's tail, each the child of the one before, from the neck outward.")]
        public Transform[] scarf;
        public Transform gun;

        // The observer sits facing aft: the bank reads the other way for him, the
        // stick does not lean him, and his look about is wider.
        [Tooltip("The observer: he sits facing aft and watches the sky behind.")]
        public bool observer;

        // What they may turn toward.
        public const float HeadYawLimit = 115f;
        public const float HeadUpLimit = 55f;
        public const float HeadDownLimit = 35f;

        // How far the torso leans with the aileron and with the elevator.
        const float LeanRollLimit = 7f;
        const float LeanPitchLimit = 4.5f;

        Quaternion _headRest = Quaternion.identity, _bodyRest = Quaternion.identity, _gunRest = Quaternion.identity;
        Quaternion[] _scarfRest;
        bool _restTaken;

        float _yaw, _pitch, _roll;          // the head, in deg, eased toward its target
        float _leanRoll, _leanPitch;        // the torso, in deg, eased toward its target
        float _slump;                        // 0 alive, 1 dead: how limp the body goes
        float _clock, _phase;               // its own time and its own offset into it
        float _searchYaw, _searchPitch;     // what it does before anything is worth watching
        float _searchTimer;                 // until that look next wanders
        Vector3 _stream = Vector3.back;     // the scarf's stream, filtered, in the scarf's parent frame

        // What the head is doing now, in degrees.
        public float HeadYawDeg { get; private set; }
        public float HeadPitchDeg { get; private set; }
        // How hard the scarf flutters, from 0 to 1 with the airflow.
        public float ScarfFlutter { get; private set; }
        // The torso's sideways lean, in degrees.
        public float BodyLeanDeg { get; private set; }
        // The way the scarf is laid: along the airflow when there is one, down
        // when there is not, in the scarf's parent frame.
        public Vector3 ScarfStream { get; private set; } = Vector3.back;

        void TakeRest()
        {
            _restTaken = true;
            if (head) _headRest = head.localRotation;
            if (body) _bodyRest = body.localRotation;
            if (gun) _gunRest = gun.localRotation;
            _scarfRest = new Quaternion[scarf != null ? scarf.Length : 0];
            for (int i = 0; i < _scarfRest.Length; i++) if (scarf[i]) _scarfRest[i] = scarf[i].localRotation;
            // A fixed offset per instance, from 0 to about 37, so crew members do not move in
            // step.
            _phase = Mathf.Abs(GetInstanceID() % 1000) * 0.037f;
            // The first look about comes after 0.5 to 2.5 s, also staggered per instance.
            _searchTimer = 0.5f + _phase % 2f;
        }

        // a: the machine they are aboard; somethingToWatch: whether anything is
        // worth their neck; watch: where it is; airflow: what lays the scarf, in
        // the world. dt: frame time.
        public void Animate(Aircraft a, bool somethingToWatch, Vector3 watch, Vector3 airflow, float dt)
        {
            // The rest pose is taken on the first call, so anything the rig sets beforehand
            // becomes the base every rotation is applied to.
            if (!_restTaken) TakeRest();
            // Nothing moves on a zero or negative step, and the clock is not advanced by it.
            if (a == null || dt <= 0f) return;
            _clock += dt;

            Transform self = transform;
            Vector3 from = head ? head.position : self.position;
            Vector3 to = watch - from;
            // Where the watched thing is, in its own frame.
            Vector3 local = to.sqrMagnitude > 1f ? self.InverseTransformDirection(to.normalized) : Vector3.forward;
            float aimYaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;

            // Watched only if it is there and not too far behind.
            bool watching = somethingToWatch && to.sqrMagnitude > 1f && Mathf.Abs(aimYaw) < 150f;
            float yaw, pitch;
            if (watching && a.destroyed == false)
            {
                yaw = Mathf.Clamp(aimYaw, -HeadYawLimit, HeadYawLimit);
                pitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(local.y, -1f, 1f)) * Mathf.Rad2Deg,
                    -HeadDownLimit, HeadUpLimit);
            }
            else
            {
                // Nothing to watch: a look about that lands and is held a while.
                _searchTimer -= dt;
                if (_searchTimer <= 0f)
                {
                    float a1 = Mathf.PerlinNoise(_clock * 0.37f + _phase, _phase * 3.1f) * 2f - 1f;
                    float a2 = Mathf.PerlinNoise(_phase * 1.7f, _clock * 0.29f) * 2f - 1f;
                    // Perlin noise runs from 0 to 1, so a1 and a2 lie roughly in -1 to 1 before
                    // being scaled.
                    if (a.taxiing)
                    {
                        // On the ground: a look to one side or the other, a little down.
                        _searchYaw = (a1 >= 0f ? 1f : -1f) * UnityEngine.Random.Range(22f, 40f);
                        _searchPitch = -6f;
                    }
                    else
                    {
                        _searchYaw = a1 * (observer ? 95f : 80f);
                        _searchPitch = Mathf.Lerp(-12f, 28f, 0.5f + 0.5f * a2);
                    }
                    _searchTimer = UnityEngine.Random.Range(1.1f, 2.6f);
                }
                yaw = _searchYaw;
                pitch = _searchPitch;
            }

            // The head leans against the bank in the air, capped; for the observer,
            // who faces aft, the bank reads the other way.
            float bankDeg = Mathf.Clamp(a.Bank * Mathf.Rad2Deg, -90f, 90f) * (observer ? -1f : 1f);
            // Half the bank, against it: a 30 degree bank tilts the head 13.5 degrees; from about
            // 53 degrees it holds at 24.
            float roll = a.Airborne && !a.destroyed ? Mathf.Clamp(-0.45f * bankDeg, -24f, 24f) : 0f;
            // Under load the head sinks, capped.
            float lfDown = Mathf.Clamp((a.loadFactor - 1f) * 3.5f, -5f, 12f);
            pitch -= lfDown;

            // A head turns like a head: quickly toward what it is after, slowly back
            // toward nothing in particular.
            float e = 1f - Mathf.Exp(-(watching ? 7f : 4f) * dt);
            _yaw = Mathf.Lerp(_yaw, yaw, e);
            _pitch = Mathf.Lerp(_pitch, pitch, e);
            _roll = Mathf.Lerp(_roll, roll, 1f - Mathf.Exp(-5f * dt));
            // The slump fills over two thirds of a second after death and lets go as fast if the
            // aircraft is no longer destroyed.
            _slump = Mathf.MoveTowards(_slump, a.destroyed ? 1f : 0f, dt * 1.5f);
            HeadYawDeg = _yaw; HeadPitchDeg = _pitch;
            // The dead slump: the head is blended toward hanging down and aside.
            if (head) head.localRotation = _headRest *
                Quaternion.Euler(-_pitch * (1f - _slump) + 38f * _slump,
                                 _yaw * (1f - _slump),
                                 _roll * (1f - _slump) + 14f * _slump);

            // Airflow from 0 to 45 maps to 0 to 1 and drives how fast and wide the scarf flutters.
            float p = UnityEngine.Mathf.InverseLerp(0f, 45f, airflow.magnitude);
            // The torso leans with the stick, except the observer's, and against
            // the bank while airborne.
            float rollLean = observer ? 0f : -LeanRollLimit * a.aileron;
            float pitchLean = observer ? 0f : LeanPitchLimit * a.elevator;
            rollLean += -0.12f * bankDeg * (a.Airborne ? 1f : 0f);
            // The frame shaking: a stall in the air, the engine and a storm core.
            float shake = (a.stalled && a.Airborne ? 1.6f : 0f)
                          + 0.25f * a.enginePower01 + (a.inStormCore ? 2.2f : 0f);
            // Two noise sources decorrelated by differing base frequencies and the
            // phase offset of the instance id.
            float shakePitch = (Mathf.PerlinNoise(_clock * 17f, _phase) - 0.5f) * shake;
            float shakeRoll = (Mathf.PerlinNoise(_phase, _clock * 19f) - 0.5f) * shake;
            float blend = 1f - Mathf.Exp(-6f * dt);
            _leanRoll = Mathf.Lerp(_leanRoll, rollLean, blend);
            _leanPitch = Mathf.Lerp(_leanPitch, pitchLean, blend);
            BodyLeanDeg = _leanRoll;
            if (body) body.localRotation = _bodyRest *
                Quaternion.Euler(_leanPitch + shakePitch + 16f * _slump,
                                 0f,
                                 _leanRoll + shakeRoll + 7f * _slump);

            if (scarfRoot && scarf != null && scarf.Length > 0)
            {
                // Without a parent the scarf's frame falls back to the crew member's own
                // transform.
                Transform sr = scarfRoot.parent != null ? scarfRoot.parent : self;
                Vector3 filed = sr.InverseTransformDirection(airflow);
                Vector3 laid = sr.InverseTransformDirection(Vector3.down);
                // Under 2 the scarf hangs down; above 14 it lies fully along the airflow, and
                // blends between.
                float fr = Mathf.InverseLerp(2f, 14f, airflow.magnitude);
                Vector3 want = Vector3.Slerp(laid, filed.sqrMagnitude > 1e-4f ? filed.normalized : laid, fr);
                // A degenerate blend, as when down and the airflow point opposite, falls back to
                // trailing aft.
                if (want.sqrMagnitude < 1e-6f) want = Vector3.back;
                _stream = Vector3.Slerp(_stream, want.normalized, 1f - Mathf.Exp(-9f * dt));
                ScarfStream = _stream;
                // The root lies along its stream; the links behind it flutter, the
                // further out the more, faster and wider with the airflow.
                Vector3 zHint = Mathf.Abs(Vector3.Dot(_stream, Vector3.up)) > 0.95f ? Vector3.forward : Vector3.up;
                scarfRoot.localRotation = Quaternion.LookRotation(_stream, zHint);

                float freq = Mathf.Lerp(3f, 19f, p);
                float amp = Mathf.Lerp(3f, 15f, p);       // freq and amp rise together: a faster one, livelier
                ScarfFlutter = p;
                for (int i = 0; i < scarf.Length; i++)
                {
                    if (scarf[i] == null) continue;
                    // The last link gets w of 1 and the first 1 over the count; a zero-length
                    // array never reaches here.
                    float w = (i + 1f) / scarf.Length;     // deeper links lay over further
                    float over = Mathf.Sin(_clock * freq - i * 1.15f + _phase) * amp * (0.35f + w);
                    float side = Mathf.Sin(_clock * freq * 0.63f - i * 0.8f + 1.7f * _phase) * amp * 0.5f * w;
                    float twist = Mathf.Sin(_clock * freq * 0.41f + i + _phase) * amp * 0.8f * w;
                    // _scarfRest was sized when the rest was taken; links added to the array
                    // afterwards would run past it.
                    scarf[i].localRotation = _scarfRest[i] * Quaternion.Euler(over, side, twist);
                }
            }

            // The gun trains on what is watched, within its limits, and otherwise
            // goes back to rest.
            if (gun)
            {
                Quaternion aim = _gunRest;
                if (watching && a.destroyed == false)
                {
                    float gy = Mathf.Clamp(aimYaw, -80f, 80f);
                    // Pitch is negated for the Euler X axis, where positive tips down; the gun
                    // elevates up to 60 and depresses 12.
                    float gp = -Mathf.Clamp(Mathf.Asin(Mathf.Clamp(local.y, -1f, 1f)) * Mathf.Rad2Deg, -12f, 60f);
                    aim = _gunRest * Quaternion.Euler(gp, gy, 0f);
                }
                gun.localRotation = Quaternion.Slerp(gun.localRotation, aim, 1f - Mathf.Exp(-4f * dt));
            }
        }
    }
}
