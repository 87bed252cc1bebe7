using System;
using Barnstormer.Flight;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Barnstormer.Game
{
    /// <summary>
    /// Owns one action map, enabled at construction and disabled and disposed by Dispose; callers
    /// should dispose it so the actions stop listening.
    /// </summary>
    public sealed class PlayerControls : IDisposable
    {
        /// <summary>
        /// Versioned so settings saved against an older scheme are treated
        /// as "never set" rather than loaded: overrides re-bind a device,
        /// not an action, so an older scheme's overrides could end up on
        /// the wrong action.
        /// </summary>
        public const int BindingsVersion = 2;

        public readonly InputActionMap map;
        public readonly InputAction pitch, roll, yaw, throttle, fire, rollOver, lookAtEnemy;
        public readonly InputAction campaignMap, turnCamera;
        public readonly InputAction clearJam, dropBomb;
        public readonly InputAction restart, pause, throttleLever;

        public event Action PausePressed;
        public event Action RestartHeld;

        public bool FlightEnabled { get; set; } = true;
        /// <summary>
        /// Button presses arrive through callbacks between frames, so they are queued here and
        /// consumed by the next Read, which keeps a tap shorter than a frame from being lost.
        /// </summary>
        bool _fireLatched, _clearQueued, _rollOverQueued, _bombQueued;
        float _lastBank;
        bool _leverInUse;
        /// <summary>
        /// NaN marks "no lever reading yet", so the first reading becomes the baseline and never
        /// counts as movement.
        /// </summary>
        float _leverLast = float.NaN;

        public PlayerControls()
        {
            map = new InputActionMap("Flight");

            pitch = map.AddAction("Pitch", type: InputActionType.Value, expectedControlLayout: "Axis");
            pitch.AddCompositeBinding("1DAxis").With("Negative", "<Keyboard>/w")
                                               .With("Positive", "<Keyboard>/s");
            pitch.AddCompositeBinding("1DAxis").With("Negative", "<Keyboard>/upArrow")
                                               .With("Positive", "<Keyboard>/downArrow");
            // Stick up reads positive, so it is inverted to match W and the up arrow, which drive
            // the negative side.
            pitch.AddBinding("<Gamepad>/leftStick/y").WithProcessor("invert");
            pitch.AddBinding("<Joystick>/stick/y").WithProcessor("invert");

            roll = map.AddAction("Bank", type: InputActionType.Value, expectedControlLayout: "Axis");
            roll.AddCompositeBinding("1DAxis").With("Negative", "<Keyboard>/a")
                                              .With("Positive", "<Keyboard>/d");
            roll.AddCompositeBinding("1DAxis").With("Negative", "<Keyboard>/leftArrow")
                                              .With("Positive", "<Keyboard>/rightArrow");
            // Right = bank right; no invert.
            roll.AddBinding("<Gamepad>/leftStick/x");
            roll.AddBinding("<Joystick>/stick/x");

            yaw = map.AddAction("Rudder", type: InputActionType.Value, expectedControlLayout: "Axis");
            yaw.AddCompositeBinding("1DAxis").With("Negative", "<Keyboard>/q")
                                             .With("Positive", "<Keyboard>/e");
            yaw.AddCompositeBinding("1DAxis").With("Negative", "<Gamepad>/leftShoulder")
                                             .With("Positive", "<Gamepad>/rightShoulder");
            yaw.AddBinding("<Joystick>/twist");

            throttle = map.AddAction("Throttle", type: InputActionType.Value, expectedControlLayout: "Axis");
            throttle.AddCompositeBinding("1DAxis").With("Negative", "<Keyboard>/leftCtrl")
                                                  .With("Positive", "<Keyboard>/leftShift");
            throttle.AddBinding("<Gamepad>/rightStick/y");
            // On a joystick the hat drives throttle on its vertical axis and the camera on its
            // horizontal one, so the two never share a direction.
            throttle.AddCompositeBinding("1DAxis").With("Negative", "<Joystick>/hat/down")
                                                  .With("Positive", "<Joystick>/hat/up");

            fire = map.AddAction("Fire", type: InputActionType.Button, binding: "<Keyboard>/space");
            fire.AddBinding("<Mouse>/leftButton");
            fire.AddBinding("<Gamepad>/rightTrigger");
            fire.AddBinding("<Joystick>/trigger");

            rollOver = map.AddAction("Roll over (side view)", type: InputActionType.Button, binding: "<Mouse>/rightButton");
            rollOver.AddBinding("<Gamepad>/buttonSouth");

            lookAtEnemy = map.AddAction("Look at enemy (hold)", type: InputActionType.Button, binding: "<Gamepad>/buttonNorth");
            lookAtEnemy.AddBinding("<Keyboard>/v");
            lookAtEnemy.AddBinding("<Joystick>/button2");

            campaignMap = map.AddAction("Map (hold)", type: InputActionType.Button, binding: "<Gamepad>/leftTrigger");
            campaignMap.AddBinding("<Keyboard>/m");
            campaignMap.AddBinding("<Joystick>/button3");

            turnCamera = map.AddAction("Turn camera", type: InputActionType.Value, expectedControlLayout: "Axis");
            turnCamera.AddCompositeBinding("1DAxis").With("Negative", "<Keyboard>/z")
                                                    .With("Positive", "<Keyboard>/c");
            turnCamera.AddBinding("<Gamepad>/rightStick/x");
            turnCamera.AddCompositeBinding("1DAxis").With("Negative", "<Joystick>/hat/left")
                                                    .With("Positive", "<Joystick>/hat/right");

            clearJam = map.AddAction("Clear jam", type: InputActionType.Button, binding: "<Keyboard>/r");
            clearJam.AddBinding("<Gamepad>/buttonWest");
            clearJam.AddBinding("<Joystick>/button4");

            dropBomb = map.AddAction("Drop bomb", type: InputActionType.Button, binding: "<Keyboard>/b");
            dropBomb.AddBinding("<Gamepad>/buttonEast");
            dropBomb.AddBinding("<Joystick>/button5");

            restart = map.AddAction("Restart duel", type: InputActionType.Button);
            // A one-second hold keeps a stray press from restarting the duel.
            restart.AddBinding("<Keyboard>/backspace").WithInteraction("hold(duration=1)");
            restart.AddBinding("<Gamepad>/select").WithInteraction("hold(duration=1)");

            pause = map.AddAction("Pause", type: InputActionType.Button, binding: "<Keyboard>/escape");
            pause.AddBinding("<Keyboard>/p");
            pause.AddBinding("<Gamepad>/start");
            pause.AddBinding("<Joystick>/button6");

            // A real pilot's left hand: a throttle lever, read as an absolute
            // position rather than a rate.
            throttleLever = map.AddAction("Throttle lever", type: InputActionType.Value,
                expectedControlLayout: "Axis");
            throttleLever.AddBinding("<Joystick>/throttle");
            throttleLever.AddBinding("<Joystick>/slider");
            throttleLever.AddBinding("<Joystick>/z");

            // Each handler only sets a flag; the action runs when Read hands it over, once per
            // press.
            clearJam.performed += _ => _clearQueued = true;
            rollOver.performed += _ => _rollOverQueued = true;
            dropBomb.performed += _ => _bombQueued = true;
            fire.performed += _ =>
            {
                // Each press flips the latch, so fire stays on between presses; ClearLatches
                // resets it.
                if (GameSettings.Current.toggleFire) _fireLatched = !_fireLatched;
            };

            pause.performed += _ => PausePressed?.Invoke();
            restart.performed += _ => RestartHeld?.Invoke();

            // Overrides are applied before Enable so the first frame already reads the player's
            // bindings.
            LoadOverrides();
            map.Enable();
        }

        /// <summary>
        /// Restores the saved binding overrides. Overrides saved under a
        /// different BindingsVersion are discarded outright.
        /// </summary>
        public void LoadOverrides()
        {
            // Overrides are cleared first so a failed or skipped load falls back to the default
            // bindings rather than a mix of old and new.
            map.RemoveAllBindingOverrides();
            if (GameSettings.Current.bindingsVersion != BindingsVersion)
            {
                // New control scheme: default bindings, and the tutorial
                // runs again.
                GameSettings.Current.bindingOverrides = "";
                // The version is stamped in memory only; nothing is saved here, so the reset is
                // written out on the next SaveOverrides or ResetBindings.
                GameSettings.Current.bindingsVersion = BindingsVersion;
                GameSettings.Current.tutorialDone = false;
                return;
            }
            string json = GameSettings.Current.bindingOverrides;
            if (string.IsNullOrEmpty(json)) return;
            // Malformed or stale JSON only logs a warning; the defaults from the earlier clear
            // stay in force.
            try { map.LoadBindingOverridesFromJson(json); }
            catch (Exception e) { Debug.LogWarning("Key bindings could not be restored: " + e.Message); }
        }

        public void SaveOverrides()
        {
            GameSettings.Current.bindingOverrides = map.SaveBindingOverridesAsJson();
            GameSettings.Current.bindingsVersion = BindingsVersion;
            GameSettings.Save();
        }

        public void ResetBindings()
        {
            map.RemoveAllBindingOverrides();
            GameSettings.Current.bindingOverrides = "";
            GameSettings.Current.bindingsVersion = BindingsVersion;
            GameSettings.Save();
        }

        /// <summary>
        /// Set by the test harness (see BarnstormerSceneSetup) to exercise the
        /// look and map paths in headless batchmode, where no input devices exist.
        /// It overrides the buttons only, so it cannot mask an input regression
        /// in the flight verbs.
        /// </summary>
        public static bool DebugForceLook, DebugForceMap;

        /// <summary>Whether a gamepad or a joystick is connected.</summary>
        public static bool GamepadPresent => UnityEngine.InputSystem.Gamepad.current != null;
        public static bool JoystickPresent => UnityEngine.InputSystem.Joystick.current != null;

        /// <summary>Held while the look-at-enemy key or button is down.</summary>
        public bool LookHeld => FlightEnabled && (DebugForceLook || lookAtEnemy.IsPressed());

        /// <summary>Held while the map key or button is down.</summary>
        public bool MapHeld => FlightEnabled && (DebugForceMap || campaignMap.IsPressed());

        /// <summary>Debug camera turn in [-1, 1]; overrides the input when non-zero.</summary>
        public static float DebugCameraTurn;

        /// <summary>Turn-camera readings below this are ignored.</summary>
        public const float CameraDeadZone = 0.18f;

        /// <summary>The camera turn in [-1, 1], rescaled past the dead zone.</summary>
        public float CameraTurn
        {
            get
            {
                if (!FlightEnabled) return 0f;
                if (DebugCameraTurn != 0f) return Mathf.Clamp(DebugCameraTurn, -1f, 1f);
                // The throttle half is dropped, but reading both keeps the camera faded out while
                // the shared stick is being used for throttle.
                Shared(out _, out float camera);
                return camera;
            }
        }

        /// <summary>One stick for throttle and camera: the dominant direction
        /// wins, and the other axis fades out as it takes over, so a camera
        /// pan doesn't move the throttle and a throttle change doesn't pan.</summary>
        public static void ShareStick(float throttle, float camera, out float throttleOut, out float cameraOut)
        {
            float tm = Mathf.Abs(throttle), cm = Mathf.Abs(camera), sum = tm + cm;
            throttleOut = throttle;
            cameraOut = camera;
            if (sum < 0.0001f) return;
            // c is the camera's share of the deflection: 0 for pure throttle, 1 for pure camera,
            // 0.5 on the diagonal.
            float c = cm / sum;
            // Throttle passes at full strength while c is at or below 0.5 and is gone by 0.72; for
            // example with throttle 0.3 and camera 0.7, c is 0.7 and throttle drops to about 0.01.
            throttleOut = throttle * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.72f, 0.5f, c));
            // Camera is the mirror image, fading in from 0.28 to 0.5, so there is a narrow band
            // around the diagonal where both axes are reduced.
            cameraOut = camera * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.28f, 0.5f, c));
        }

        /// <summary>A bound control that is a gamepad's analogue axis, not a button.</summary>
        static bool StickAxis(InputControl c)
            => c is UnityEngine.InputSystem.Controls.AxisControl
               && c is not UnityEngine.InputSystem.Controls.ButtonControl
               && c.device is Gamepad;

        /// <summary>Reads the throttle and camera axes, the camera rescaled past its dead zone.</summary>
        void Shared(out float throttleOut, out float cameraOut)
        {
            float t = throttle.ReadValue<float>();
            float c = turnCamera.ReadValue<float>();
            // Dead-zone rescale: a reading of 0.18 or below gives 0, and 0.59 gives about 0.5,
            // keeping the full range past the dead zone.
            c = Mathf.Sign(c) * Mathf.InverseLerp(CameraDeadZone, 1f, Mathf.Abs(c));
            var tc = throttle.activeControl;
            var cc = turnCamera.activeControl;
            // Sharing only applies when both actions are being driven by the same gamepad's stick
            // axes; keys, the hat or separate devices pass through untouched.
            if (StickAxis(tc) && StickAxis(cc) && tc.device == cc.device)
                ShareStick(t, c, out t, out c); // the dominant direction wins
            throttleOut = Mathf.Clamp(t, -1f, 1f);
            cameraOut = Mathf.Clamp(c, -1f, 1f);
        }

        public void ClearLatches()
        {
            _fireLatched = false;
            _clearQueued = false;
            _rollOverQueued = false;
            _bombQueued = false;
        }

        /// <summary>Maps a lever reading in [-1, 1] to a throttle fraction;
        /// reversed flips which end of the lever is full power.</summary>
        public static float LeverThrottle(float reading, bool reversed)
            => Mathf.Clamp01(reversed ? 0.5f + 0.5f * reading : 0.5f - 0.5f * reading);

        /// <summary>
        /// Reads this frame's control input. While FlightEnabled is false the
        /// input is neutral and queued one-shots (clear, roll, bomb) are dropped.
        /// </summary>
        /// <param name="throttleNow">The aircraft's current throttle. While the
        /// lever is in use the throttle axis steers toward the lever's position;
        /// a negative value leaves the lever out.</param>
        public Barnstormer.Flight.ControlInput Read(float throttleNow = -1f)
        {
            ControlInput input = default;

            if (!FlightEnabled)
            {
                // Queued presses are dropped while flight is off, so a press made in a menu does
                // not fire on return; the fire latch is kept.
                _clearQueued = false;
                _rollOverQueued = false;
                _bombQueued = false;
                return input;
            }

            float pitchAxis = pitch.ReadValue<float>();
            if (GameSettings.Current.invertPitch) pitchAxis = -pitchAxis;
            input.pitch = Mathf.Clamp(pitchAxis, -1f, 1f);

            input.roll     = Mathf.Clamp(roll.ReadValue<float>(), -1f, 1f);
            input.yaw      = Mathf.Clamp(yaw.ReadValue<float>(), -1f, 1f);
            Shared(out input.throttleAxis, out _);

            // The lever takes charge once it moves.
            float lever = throttleLever.ReadValue<float>();
            // A change above 0.02 counts as movement, so sensor jitter on an idle lever doesn't
            // take over the throttle.
            if (!float.IsNaN(_leverLast) && Mathf.Abs(lever - _leverLast) > 0.02f)
                _leverInUse = true;
            // The baseline only moves on a real change, so slow drift below 0.02 per frame still
            // builds up until it counts.
            if (float.IsNaN(_leverLast) || Mathf.Abs(lever - _leverLast) > 0.02f)
                _leverLast = lever;
            // A deliberate push on the rate axis takes charge back.
            if (Mathf.Abs(input.throttleAxis) > 0.2f) _leverInUse = false;
            // While the lever is in charge, steer the throttle toward its position.
            if (_leverInUse && throttleNow >= 0f)
                input.throttleAxis = Mathf.Clamp(
                    (LeverThrottle(lever, GameSettings.Current.throttleLeverReversed) - throttleNow) * 6f,
                    -1f, 1f);

            input.fire = GameSettings.Current.toggleFire ? _fireLatched : fire.IsPressed();
            input.clearJam = _clearQueued;

            // A bank pushed past half deflection also triggers a roll over,
            // once per push.
            float wantRoll = Mathf.Abs(input.roll);
            // Fires on the frame the bank crosses 0.5 upward; the bank has to fall back to 0.5 or
            // below before it can fire again.
            input.rollOver = _rollOverQueued || (wantRoll > 0.5f && _lastBank <= 0.5f);
            _lastBank = wantRoll;
            input.dropBomb = _bombQueued;

            _clearQueued = false;
            _rollOverQueued = false;
            _bombQueued = false;
            return input;
        }

        public void Dispose()
        {
            map.Disable();
            map.Dispose();
        }
    }
}
