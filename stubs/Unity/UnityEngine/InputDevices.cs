// Stands in for Unity's Input System devices and controls, driven by Engine.Press / Release / SetValue.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl
    {
        float _value;

        internal virtual float Read() => _value;
        internal virtual void Write(float value) => _value = value;
        internal override float Actuation() => Mathf.Abs(Read());
    }

    public class ButtonControl : AxisControl
    {
        internal int pressedFrame = -1;
        internal bool wasDown;

        public bool isPressed => Read() >= InputDevices.PressPoint;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
    }

    public sealed class KeyControl : ButtonControl { }

    // Up, down, left and right of a stick: each reads one half of an axis.
    sealed class DirectionControl : ButtonControl
    {
        internal AxisControl axis;
        internal float sign;

        internal override float Read() => Mathf.Max(0f, sign * axis.Read());
        internal override void Write(float value) => axis.Write(sign * value);
    }

    public class Vector2Control : InputControl
    {
        internal AxisControl x, y;

        internal override float Actuation() => ReadValue().magnitude;

        /// <summary>
        /// Gives x and y exactly as written, with no processing. Unity's gamepad sticks instead
        /// pass their value through a deadzone processor before it is read.
        /// </summary>
        public Vector2 ReadValue() => new Vector2(x.Read(), y.Read());
    }

    // The keyboard's any-key button: pressed while any key is.
    sealed class AnyKeyControl : ButtonControl
    {
        internal override float Read()
        {
            foreach (var c in device.controls.Values)
                if (c is KeyControl k && k.isPressed) return 1f;
            return 0f;
        }
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// This stub's Key has only the ten digit keys and the ten numpad keys. Unity's Key enum names
    /// every keyboard key, so indexing Keyboard by any other key has no counterpart here.
    /// </summary>
    public enum Key
    {
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
    }

    public abstract class InputControl
    {
        internal string name;
        internal InputControl parent;

        public InputDevice device { get; internal set; }

        /// <summary>The control's binding path, e.g. "&lt;Gamepad&gt;/leftStick/y".</summary>
        internal string path => parent != null ? parent.path + "/" + name : "<" + device.layout + ">/" + name;

        internal abstract float Actuation();
    }

    public abstract class InputDevice
    {
        internal readonly Dictionary<string, InputControl> controls = new Dictionary<string, InputControl>(StringComparer.OrdinalIgnoreCase);
        internal abstract string layout { get; }

        /// <summary>Whether the device's layout has a key or button of that name.</summary>
        internal abstract bool Has(string button);

        /// <summary>A control by its path below the device, made the first time it is asked for; null when
        /// the layout has no such control.</summary>
        internal InputControl Control(string relative)
        {
            if (controls.TryGetValue(relative, out var found)) return found;
            int slash = relative.LastIndexOf('/');
            if (slash > 0)
            {
                if (!(Control(relative.Substring(0, slash)) is Vector2Control) || !controls.TryGetValue(relative, out found)) return null;
                return found;
            }
            InputControl c;
            switch (relative)
            {
                case "leftStick": case "rightStick": case "stick": case "hat": case "dpad":
                case "delta": case "position": case "scroll":
                    var v = new Vector2Control();
                    Add(v, relative, null);
                    v.x = (AxisControl)Add(new AxisControl(), "x", v);
                    v.y = (AxisControl)Add(new AxisControl(), "y", v);
                    Add(new DirectionControl { axis = v.y, sign = 1f }, "up", v);
                    Add(new DirectionControl { axis = v.y, sign = -1f }, "down", v);
                    Add(new DirectionControl { axis = v.x, sign = -1f }, "left", v);
                    Add(new DirectionControl { axis = v.x, sign = 1f }, "right", v);
                    return v;
                case "twist": case "throttle": case "slider": case "z":
                    c = new AxisControl();
                    break;
                default:
                    if (!Has(relative)) return null;
                    c = this is Keyboard ? new KeyControl() : new ButtonControl();
                    break;
            }
            return Add(c, relative, null);
        }

        InputControl Add(InputControl c, string name, InputControl parent)
        {
            c.name = name;
            c.parent = parent;
            c.device = this;
            controls[parent == null ? name : parent.name + "/" + name] = c;
            return c;
        }

        internal ButtonControl Button(string name) => (ButtonControl)Control(name);

        protected static bool Numbered(string name, string stem, int first, int last) =>
            name.StartsWith(stem, StringComparison.OrdinalIgnoreCase) && int.TryParse(name.AsSpan(stem.Length), out int n)
            && n >= first && n <= last && name.Length == stem.Length + n.ToString().Length;
    }

    public sealed class Keyboard : InputDevice
    {
        internal override string layout => "Keyboard";
        /// <summary>
        /// Never null here, since a keyboard object always exists. In Unity, Keyboard.current is
        /// null when no keyboard has been added.
        /// </summary>
        public static Keyboard current => InputDevices.keyboard;

        internal Keyboard() => controls["anyKey"] = new AnyKeyControl { name = "anyKey", device = this };

        static readonly HashSet<string> Keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "space", "enter", "tab", "backquote", "quote", "semicolon", "comma", "period", "slash", "backslash",
            "leftBracket", "rightBracket", "minus", "equals", "leftShift", "rightShift", "leftAlt", "rightAlt",
            "leftCtrl", "rightCtrl", "leftMeta", "rightMeta", "leftCommand", "rightCommand", "leftWindows",
            "rightWindows", "contextMenu", "escape", "leftArrow", "rightArrow", "upArrow", "downArrow", "backspace",
            "pageDown", "pageUp", "home", "end", "insert", "delete", "capsLock", "numLock", "printScreen",
            "scrollLock", "pause", "numpadEnter", "numpadDivide", "numpadMultiply", "numpadPlus", "numpadMinus",
            "numpadPeriod", "numpadEquals",
        };

        // Letters and digits are named by themselves ("a", "6"); the function keys f1 to f12; numpad0 to numpad9.
        internal override bool Has(string button) =>
            button.Length == 1 && char.IsAsciiLetterOrDigit(button[0]) || Keys.Contains(button)
            || Numbered(button, "f", 1, 12) || Numbered(button, "numpad", 0, 9);

        public ButtonControl anyKey => (ButtonControl)controls["anyKey"];
        public KeyControl this[Key key] => (KeyControl)Control(key >= Key.Numpad0 ? "numpad" + (key - Key.Numpad0) : ((int)(key - Key.Digit0)).ToString());
        public KeyControl leftCommandKey => (KeyControl)Control("leftCommand");
        public KeyControl rightCommandKey => (KeyControl)Control("rightCommand");
        public KeyControl tKey => (KeyControl)Control("t");
        public KeyControl eKey => (KeyControl)Control("e");
        public KeyControl sKey => (KeyControl)Control("s");
        public KeyControl enterKey => (KeyControl)Control("enter");
        public KeyControl numpadEnterKey => (KeyControl)Control("numpadEnter");
    }

    public sealed class Mouse : InputDevice
    {
        internal override string layout => "Mouse";
        /// <summary>
        /// Never null in this stub either, while Unity's Mouse.current is null when there is no
        /// mouse.
        /// </summary>
        public static Mouse current => InputDevices.mouse;

        static readonly HashSet<string> Buttons = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "leftButton", "rightButton", "middleButton", "forwardButton", "backButton" };

        internal override bool Has(string button) => Buttons.Contains(button);

        public ButtonControl leftButton => Button("leftButton");
        public ButtonControl rightButton => Button("rightButton");
    }

    public sealed class Gamepad : InputDevice
    {
        internal override string layout => "Gamepad";
        public static Gamepad current => InputDevices.gamepads.Count > 0 ? InputDevices.gamepads[InputDevices.gamepads.Count - 1] : null;
        /// <summary>
        /// Unity returns a ReadOnlyArray&lt;Gamepad&gt; here. This stub hands out the live list
        /// InputDevices keeps, so it changes as Drive connects a gamepad or Reset clears them.
        /// </summary>
        public static IReadOnlyList<Gamepad> all => InputDevices.gamepads;

        static readonly HashSet<string> Buttons = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "buttonSouth", "buttonEast", "buttonWest", "buttonNorth", "leftShoulder", "rightShoulder",
            "leftTrigger", "rightTrigger", "start", "select", "leftStickPress", "rightStickPress",
        };

        internal override bool Has(string button) => Buttons.Contains(button);

        public ButtonControl buttonSouth => Button("buttonSouth");
        public ButtonControl buttonEast => Button("buttonEast");
        public ButtonControl buttonWest => Button("buttonWest");
        public ButtonControl buttonNorth => Button("buttonNorth");
        public ButtonControl startButton => Button("start");
        public ButtonControl selectButton => Button("select");
        public Vector2Control rightStick => (Vector2Control)Control("rightStick");
    }

    public sealed class Joystick : InputDevice
    {
        internal override string layout => "Joystick";
        public static Joystick current => InputDevices.joysticks.Count > 0 ? InputDevices.joysticks[InputDevices.joysticks.Count - 1] : null;

        // The trigger, then button2, button3 and on.
        internal override bool Has(string button) =>
            string.Equals(button, "trigger", StringComparison.OrdinalIgnoreCase) || Numbered(button, "button", 2, 32);
    }

    // The devices the player drives, and what follows each change: press edges, actions, rebinding.
    internal static class InputDevices
    {
        internal const float PressPoint = 0.5f;
        internal static Keyboard keyboard = new Keyboard();
        internal static Mouse mouse = new Mouse();
        internal static readonly List<Gamepad> gamepads = new List<Gamepad>();
        internal static readonly List<Joystick> joysticks = new List<Joystick>();
        internal static readonly List<InputActionMap> enabledMaps = new List<InputActionMap>();
        internal static readonly List<InputActionRebindingExtensions.RebindingOperation> rebinds
            = new List<InputActionRebindingExtensions.RebindingOperation>();

        static InputDevice Device(string layout, bool connect)
        {
            switch (layout)
            {
                case "Keyboard": return keyboard;
                case "Mouse": case "Pointer": return mouse;
                case "Gamepad":
                    if (gamepads.Count == 0 && connect) gamepads.Add(new Gamepad());
                    return gamepads.Count > 0 ? gamepads[gamepads.Count - 1] : null;
                case "Joystick":
                    if (joysticks.Count == 0 && connect) joysticks.Add(new Joystick());
                    return joysticks.Count > 0 ? joysticks[joysticks.Count - 1] : null;
                default: return null;
            }
        }

        static bool Split(string path, out string layout, out string relative)
        {
            layout = relative = null;
            if (string.IsNullOrEmpty(path) || path[0] != '<') return false;
            int close = path.IndexOf('>');
            if (close < 0) return false;
            layout = path.Substring(1, close - 1);
            relative = close + 2 <= path.Length ? path.Substring(close + 2) : "";
            return true;
        }

        /// <summary>The control a binding path names on a connected device, or null.</summary>
        internal static InputControl Resolve(string path)
        {
            if (!Split(path, out string layout, out string relative) || relative.Length == 0) return null;
            return Device(layout, false)?.Control(relative);
        }

        /// <summary>Whether a control falls under a path such as "&lt;Gamepad&gt;" or "&lt;Mouse&gt;/delta".</summary>
        internal static bool Matches(InputControl control, string pattern)
        {
            if (!Split(pattern, out string layout, out string relative)) return false;
            if (!string.Equals(layout, control.device.layout, StringComparison.OrdinalIgnoreCase)
                && !(layout == "Pointer" && control.device is Mouse)) return false;
            string own = control.path.Substring(control.path.IndexOf('>') + 2);
            return relative.Length == 0 || string.Equals(own, relative, StringComparison.OrdinalIgnoreCase)
                   || own.StartsWith(relative + "/", StringComparison.OrdinalIgnoreCase);
        }

        internal static void Drive(string path, float value, bool? press)
        {
            if (!Split(path, out string layout, out string relative)) throw new ArgumentException("Not a control path: " + path);
            var control = Device(layout, true)?.Control(relative) ?? throw new ArgumentException("No such control: " + path);
            if (control is AxisControl axis) axis.Write(value);
            else if (control is Vector2Control v2 && press == false) { v2.x.Write(0f); v2.y.Write(0f); }
            Changed(control);
        }

        internal static void Drive(string path, Vector2 value)
        {
            if (!Split(path, out string layout, out string relative)) throw new ArgumentException("Not a control path: " + path);
            var control = Device(layout, true)?.Control(relative) as Vector2Control ?? throw new ArgumentException("Not a two-axis control: " + path);
            control.x.Write(value.x);
            control.y.Write(value.y);
            Changed(Mathf.Abs(value.x) > Mathf.Abs(value.y) ? control.x : control.y);
        }

        static void Changed(InputControl driven)
        {
            var device = driven.device;
            bool actuatedNow = false;
            foreach (var c in new List<InputControl>(device.controls.Values))
            {
                if (!(c is ButtonControl b)) continue;
                bool down = b.isPressed;
                if (down && !b.wasDown) b.pressedFrame = Time.frameCount + 1;
                if (c == driven) actuatedNow = down && !b.wasDown;
                b.wasDown = down;
            }
            if (!(driven is ButtonControl)) actuatedNow = driven.Actuation() >= PressPoint;
            if (actuatedNow)
                foreach (var op in rebinds.ToArray()) op.Actuated(driven);
            foreach (var map in enabledMaps.ToArray()) map.Evaluate();
        }

        /// <summary>Once a frame: holds that have lasted long enough, rebinding that has waited long enough.</summary>
        internal static void Update()
        {
            foreach (var op in rebinds.ToArray()) op.Tick();
            foreach (var map in enabledMaps.ToArray()) map.Evaluate();
        }

        internal static void Reset()
        {
            keyboard = new Keyboard();
            mouse = new Mouse();
            gamepads.Clear();
            joysticks.Clear();
            enabledMaps.Clear();
            rebinds.Clear();
        }
    }
}
