using System;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Barnstormer.Game
{
    /// <summary>
    /// Quick test view, for checking a correction by eye rather than by harness:
    /// hold ⌘, type, let ⌘ go.
    ///
    ///   ⌘ + 1–12   start that mission at once.
    ///               (⌘ held, not a timed prefix, because click-steering aims the nose more
    ///               often than not, and the keyboard needs no second pass.)
    ///   ⌘ + 0–9 … ⏎  move to that height: altitude above the altimeter zero, in feet.
    ///
    /// ⌘ "test" switches the mode on and off again; both commands need it on.
    /// Unity editor / development builds only — the Menu skips the panel otherwise.
    /// </summary>
    public sealed class TestMode : MonoBehaviour
    {
        public static TestMode Instance { get; private set; }
        public bool On { get; private set; }
        public static bool Active { get { return Instance != null && Instance.On; } }

        // Clearance over the ground and ceiling above the altimeter zero, in metres.
        public const float LowestOverGround = 30f;
        public const float Highest = 8000f;
        public const float FeetPerMetre = 3.28084f;

        readonly StringBuilder _typed = new StringBuilder();
        public string LastSaid { get; private set; } = "";
        public event Action<string> Said;
        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>From outside the desktop panel, whose switch is the panel itself.</summary>
        public void SetOn(bool on) { On = on; }
        bool _held;

        /// <summary>Key-state reads, same convention as InputBindings — no InputAction per digit.</summary>
        static readonly Key[] DigitKeys = { Key.Digit0, Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4,
                                            Key.Digit5, Key.Digit6, Key.Digit7, Key.Digit8, Key.Digit9 };
        static readonly Key[] PadKeys = { Key.Numpad0, Key.Numpad1, Key.Numpad2, Key.Numpad3, Key.Numpad4,
                                          Key.Numpad5, Key.Numpad6, Key.Numpad7, Key.Numpad8, Key.Numpad9 };

        void Update()
        {
            var kb = Keyboard.current;
            if (kb == null) return;
            // ⌘ only — Ctrl is inverted pitch, and Command-reverses-view is how we pan during a flight.
            bool held = kb.leftCommandKey.isPressed || kb.rightCommandKey.isPressed;
            // A fresh ⌘ press starts a new entry; digits typed in an earlier hold are discarded.
            if (held && _held == false) _typed.Clear();
            if (held)
            {
                for (int i = 0; i < 10; i++)
                    if (kb[DigitKeys[i]].wasPressedThisFrame || kb[PadKeys[i]].wasPressedThisFrame)
                        Type((char)('0' + i));
                if (kb.tKey.wasPressedThisFrame) Type('t');
                if (kb.eKey.wasPressedThisFrame) Type('e');
                if (kb.sKey.wasPressedThisFrame) Type('s');
                if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame) Enter();
            }
            else if (_held) LetGo();
            _held = held;
        }
        public void Type(char c)
        {
            // Cap the buffer: key-repeat against a frame hitch must not grow it unbounded.
            if (_typed.Length < 12) _typed.Append(char.ToLowerInvariant(c));
        }

        public void LetGo()
        {
            string s = _typed.ToString(); _typed.Clear();
            // "test" toggles even while the mode is off; it is the only way on from the keyboard.
            if (s == "test") { On = !On; Say(On ? "TEST MODE" : "TEST MODE OFF"); return; }
            if (On == false || s.Length == 0) return;
            // Anything not a whole number from 1 to the mission count is dropped without a
            // message.
            if (int.TryParse(s, out int n) && n >= 1 && n <= Career.Missions.Length) StartMission(n);
        }

        public void Enter()
        {
            string s = _typed.ToString(); _typed.Clear();
            if (On == false || int.TryParse(s, out int feet) == false) return;
            // Feet to metres: 3000 ft becomes about 914 m above the altimeter zero.
            PutAt(feet / FeetPerMetre);
        }

        void Say(string words) { LastSaid = words; Said?.Invoke(words); }

        public void StartMission(int number)
        {
            var flow = GameFlow.Instance;
            if (flow == null || number < 1 || number > Career.Missions.Length) return;
            // Missions are 1-based here and 0-based in the flow.
            flow.DebugTryMission(number - 1, false);
            Say($"MISSION {number} · {Career.Missions[number - 1].title.ToUpperInvariant()}");
        }

        /// <summary>
        /// Altitude above the altimeter zero, at whatever heading and speed the player
        /// already has — moving straight up would be an un-asked-for manoeuvre. Turning the
        /// nose into the climb defeats the purpose of testing wings-level. A slow or grounded
        /// aircraft is set on its Reset at its heading and three quarters of top speed,
        /// rather than asked to climb from nothing.
        /// </summary>
        public bool PutAt(float metres)
        {
            var flow = GameFlow.Instance;
            var sim = flow != null ? flow.Sim : null;
            if (sim == null || flow.State != FlowState.Duel || flow.Paused || sim.player.destroyed)
            { Say("NOT FLYING"); return false; }
            var me = sim.player;
            float datum = flow.AltimeterZero, ground = sim.terrain.HeightAt(me.pos.x, me.pos.z);
            // The floor follows terrain under the aircraft, the ceiling the altimeter zero; a
            // floor above the ceiling makes Clamp return the ceiling.
            float y = Mathf.Clamp(datum + metres, ground + LowestOverGround, datum + Highest);
            var p = new Barnstormer.Flight.Vec3(me.pos.x, y, me.pos.z);
            float speed = 0.75f * me.spec.topSpeed;
            // Fast, airborne aircraft are moved in place with attitude and speed kept; anything at
            // or below 1.3 × stall speed is reset instead.
            if (me.Airborne && me.airspeed > 1.3f * me.spec.stallSpeed) me.pos = p;
            else
            {
                float heading = me.HeadingDeg;
                // Reset may change canLand, so its value is kept across the call.
                bool canLand = me.canLand; me.Reset(p, heading, speed); me.canLand = canLand;
            }
            // Reports the height actually used after clamping, rounded to the nearest 10 ft.
            Say($"ALT {Mathf.RoundToInt((y - datum) * FeetPerMetre / 10f) * 10} ft");
            return true;
        }
    }
}
