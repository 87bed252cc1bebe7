// Stands in for Unity's Input System actions: maps, bindings, 1DAxis composites, invert, hold, overrides as JSON.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button }

    public struct InputBinding
    {
        [Flags]
        public enum DisplayStringOptions { DontIncludeInteractions = 4 }

        public string name { get; set; }
        public string path { get; set; }
        internal string overridePath { get; set; }
        internal string interactions { get; set; }
        internal string processors { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }

        internal string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;
    }

    public sealed class InputAction
    {
        /// <summary>
        /// Carries nothing in this stub, so callbacks cannot read the action, control or value from
        /// it as Unity's context allows.
        /// </summary>
        public struct CallbackContext { }

        // Returned by AddBinding: adds a processor or an interaction to the binding just added.
        public struct BindingSyntax
        {
            internal InputAction action;
            internal int index;

            public BindingSyntax WithProcessor(string processor) => Append(processor, false);
            public BindingSyntax WithInteraction(string interaction) => Append(interaction, true);

            BindingSyntax Append(string what, bool interaction)
            {
                var b = action.list[index];
                string old = interaction ? b.interactions : b.processors;
                string joined = string.IsNullOrEmpty(old) ? what : old + ";" + what;
                if (interaction) b.interactions = joined;
                else b.processors = joined;
                action.list[index] = b;
                return this;
            }
        }

        // Returned by AddCompositeBinding: adds the composite's named parts.
        public struct CompositeSyntax
        {
            internal InputAction action;

            public CompositeSyntax With(string name, string binding)
            {
                action.list.Add(new InputBinding { name = name, path = binding, isPartOfComposite = true });
                return this;
            }
        }

        internal readonly List<InputBinding> list = new List<InputBinding>();
        float _value;
        bool _down;
        float[] _holdSince = new float[0];
        bool[] _holdDone = new bool[0];

        internal InputAction(InputActionMap map, string name)
        {
            actionMap = map;
            this.name = name;
        }

        public string name { get; }
        internal InputActionMap actionMap { get; }
        public IReadOnlyList<InputBinding> bindings => list;
        public InputControl activeControl { get; private set; }

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public BindingSyntax AddBinding(string path)
        {
            list.Add(new InputBinding { path = path });
            return new BindingSyntax { action = this, index = list.Count - 1 };
        }

        public CompositeSyntax AddCompositeBinding(string composite)
        {
            list.Add(new InputBinding { name = composite, path = composite, isComposite = true });
            return new CompositeSyntax { action = this };
        }

        /// <summary>
        /// Only float can be read here, and a composite also gives a single float; Unity also reads
        /// types such as Vector2 when the bound controls produce them.
        /// </summary>
        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (typeof(TValue) == typeof(float)) return (TValue)(object)_value;
            throw new InvalidOperationException("This action reads a float, not " + typeof(TValue).Name + ".");
        }

        public bool IsPressed() => actionMap.enabled && Mathf.Abs(_value) >= InputDevices.PressPoint;

        /// <summary>"W", "Left Stick/Y", "Button South"...; a composite shows its parts joined by '/'.</summary>
        public string GetBindingDisplayString(int bindingIndex, InputBinding.DisplayStringOptions options)
        {
            var b = list[bindingIndex];
            if (!b.isComposite) return DisplayName(b.effectivePath);
            var parts = new List<string>();
            for (int i = bindingIndex + 1; i < list.Count && list[i].isPartOfComposite; i++) parts.Add(DisplayName(list[i].effectivePath));
            return string.Join("/", parts);
        }

        static string DisplayName(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            int close = path.IndexOf('>');
            string rest = close >= 0 && close + 2 <= path.Length ? path.Substring(close + 2) : path;
            var words = new List<string>();
            foreach (string part in rest.Split('/'))
            {
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < part.Length; i++)
                {
                    char c = part[i];
                    if (i == 0) c = char.ToUpperInvariant(c);
                    else if (char.IsUpper(c) || char.IsDigit(c) && !char.IsDigit(part[i - 1])) sb.Append(' ');
                    sb.Append(c);
                }
                words.Add(sb.ToString());
            }
            return string.Join("/", words);
        }

        internal void ApplyBindingOverride(int bindingIndex, string path)
        {
            var b = list[bindingIndex];
            b.overridePath = path;
            list[bindingIndex] = b;
        }

        static float Hold(string interactions)
        {
            if (string.IsNullOrEmpty(interactions)) return -1f;
            foreach (string part in interactions.Split(';'))
            {
                string p = part.Trim();
                if (!p.StartsWith("hold", StringComparison.OrdinalIgnoreCase)) continue;
                int eq = p.IndexOf("duration=", StringComparison.OrdinalIgnoreCase);
                if (eq < 0) return 0.4f;
                string number = p.Substring(eq + 9).TrimEnd(')', ' ');
                return float.Parse(number, CultureInfo.InvariantCulture);
            }
            return -1f;
        }

        static float Read(InputControl c)
            => c is Controls.AxisControl a ? a.Read() : c is Controls.Vector2Control v ? v.ReadValue().magnitude : 0f;

        internal void ResetState()
        {
            _value = 0f;
            _down = false;
            activeControl = null;
            _holdSince = new float[list.Count];
            _holdDone = new bool[list.Count];
            for (int i = 0; i < list.Count; i++) _holdSince[i] = -1f;
        }

        /// <summary>Reads the bound controls: the binding actuated most gives the value and the active control;
        /// presses, releases and holds raise started, performed and canceled unless quiet.</summary>
        internal void Evaluate(bool quiet)
        {
            if (_holdSince.Length != list.Count) ResetState();
            float best = 0f;
            InputControl bestControl = null;
            bool pressDown = false;
            for (int i = 0; i < list.Count; i++)
            {
                var b = list[i];
                if (b.isPartOfComposite) continue;
                float v;
                InputControl control;
                // Every composite is read as a 1D axis here, whatever its type: a part named
                // positive adds and any other part subtracts, whereas Unity builds the composite
                // type named in AddCompositeBinding.
                if (b.isComposite)
                {
                    float neg = 0f, pos = 0f;
                    InputControl negC = null, posC = null;
                    for (int j = i + 1; j < list.Count && list[j].isPartOfComposite; j++)
                    {
                        var part = InputDevices.Resolve(list[j].effectivePath);
                        if (part == null) continue;
                        float pv = Read(part);
                        if (string.Equals(list[j].name, "positive", StringComparison.OrdinalIgnoreCase)) { if (Mathf.Abs(pv) >= Mathf.Abs(pos)) { pos = pv; posC = part; } }
                        else if (Mathf.Abs(pv) >= Mathf.Abs(neg)) { neg = pv; negC = part; }
                    }
                    v = pos - neg;
                    control = Mathf.Abs(pos) >= Mathf.Abs(neg) ? posC : negC;
                }
                else
                {
                    control = InputDevices.Resolve(b.effectivePath);
                    v = control == null ? 0f : Read(control);
                    // invert is the only processor applied, and only to plain bindings; Unity
                    // applies every listed processor, with its parameters.
                    if (b.processors != null && b.processors.Contains("invert")) v = -v;
                }
                float actuation = Mathf.Abs(v);
                if (actuation > Mathf.Abs(best) || bestControl == null && control != null && actuation > 0f) { best = v; bestControl = control; }

                bool down = actuation >= InputDevices.PressPoint;
                // hold is the only interaction recognised here; Unity also handles press, tap,
                // slow tap and multi tap.
                float hold = Hold(b.interactions);
                if (hold < 0f) { pressDown |= down; continue; }
                // A hold: started on the press, performed once it has lasted, canceled on release.
                if (down && _holdSince[i] < 0f)
                {
                    _holdSince[i] = Time.unscaledTime;
                    if (!quiet) started?.Invoke(default);
                    else _holdDone[i] = true;
                }
                if (down && !_holdDone[i] && Time.unscaledTime - _holdSince[i] >= hold)
                {
                    _holdDone[i] = true;
                    performed?.Invoke(default);
                }
                if (!down && _holdSince[i] >= 0f)
                {
                    _holdSince[i] = -1f;
                    _holdDone[i] = false;
                    if (!quiet) canceled?.Invoke(default);
                }
            }
            _value = best;
            activeControl = Mathf.Abs(best) > 0f ? bestControl : null;
            if (pressDown == _down) return;
            _down = pressDown;
            if (quiet) return;
            if (pressDown)
            {
                started?.Invoke(default);
                performed?.Invoke(default);
            }
            else canceled?.Invoke(default);
        }
    }

    public sealed class InputActionMap : IDisposable
    {
        readonly List<InputAction> _actions = new List<InputAction>();

        public InputActionMap(string name) { this.name = name; }

        internal string name { get; }
        internal bool enabled { get; private set; }
        public IReadOnlyList<InputAction> actions => _actions;

        /// <summary>
        /// type, groups and expectedControlLayout are ignored here, so every action behaves as a
        /// button; a Unity Value action instead performs on each change of value.
        /// </summary>
        public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string binding = null,
            string interactions = null, string processors = null, string groups = null, string expectedControlLayout = null)
        {
            var action = new InputAction(this, name);
            _actions.Add(action);
            if (!string.IsNullOrEmpty(binding))
            {
                var syntax = action.AddBinding(binding);
                if (!string.IsNullOrEmpty(interactions)) syntax.WithInteraction(interactions);
                if (!string.IsNullOrEmpty(processors)) syntax.WithProcessor(processors);
            }
            return action;
        }

        public void Enable()
        {
            if (enabled) return;
            enabled = true;
            InputDevices.enabledMaps.Add(this);
            // Controls already held when the map switches on do not count as a press.
            foreach (var a in _actions)
            {
                a.ResetState();
                a.Evaluate(true);
            }
        }

        public void Disable()
        {
            if (!enabled) return;
            enabled = false;
            InputDevices.enabledMaps.Remove(this);
            foreach (var a in _actions) a.ResetState();
        }

        public void Dispose() => Disable();

        internal void Evaluate()
        {
            foreach (var a in _actions) if (enabled) a.Evaluate(false);
        }

        public void RemoveAllBindingOverrides()
        {
            foreach (var a in _actions)
                for (int i = 0; i < a.list.Count; i++) a.ApplyBindingOverride(i, null);
        }

        /// <summary>{"bindings":[{"action":"Flight/Pitch","index":2,"path":"&lt;Keyboard&gt;/i"}]}: one entry per overridden binding.</summary>
        public string SaveBindingOverridesAsJson()
        {
            // Entries name a binding by its index here; Unity's entries identify it by its id and
            // also carry interactions and processors.
            var array = new JsonArray();
            foreach (var a in _actions)
                for (int i = 0; i < a.list.Count; i++)
                    if (!string.IsNullOrEmpty(a.list[i].overridePath))
                        array.Add(new JsonObject { ["action"] = name + "/" + a.name, ["index"] = i, ["path"] = a.list[i].overridePath });
            return new JsonObject { ["bindings"] = array }.ToJsonString(JsonUtility.Compact);
        }

        public void LoadBindingOverridesFromJson(string json)
        {
            var root = JsonNode.Parse(json) as JsonObject ?? throw new JsonException("Binding overrides are not a JSON object.");
            if (!(root["bindings"] is JsonArray array)) return;
            foreach (var entry in array)
            {
                string action = (string)entry["action"];
                int index = (int)entry["index"];
                string path = (string)entry["path"];
                foreach (var a in _actions)
                    if (name + "/" + a.name == action && index >= 0 && index < a.list.Count) a.ApplyBindingOverride(index, path);
            }
        }
    }
}
