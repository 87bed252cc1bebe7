// Stands in for Unity's interactive rebinding: the next control actuated becomes the binding's override.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public static class InputActionRebindingExtensions
    {
        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex)
            => new RebindingOperation { action = action, bindingIndex = bindingIndex };

        public sealed class RebindingOperation : IDisposable
        {
            internal InputAction action;
            internal int bindingIndex;
            readonly List<string> _excluded = new List<string>();
            readonly List<string> _required = new List<string>();
            string _cancelPath;
            float _wait;
            Action<RebindingOperation> _onCancel, _onComplete;
            InputControl _candidate;
            float _matchedAt;

            public RebindingOperation WithCancelingThrough(string binding) { _cancelPath = binding; return this; }
            public RebindingOperation WithControlsExcluding(string path) { _excluded.Add(path); return this; }
            public RebindingOperation WithControlsHavingToMatchPath(string path) { _required.Add(path); return this; }
            public RebindingOperation OnMatchWaitForAnother(float seconds) { _wait = seconds; return this; }
            public RebindingOperation OnCancel(Action<RebindingOperation> callback) { _onCancel = callback; return this; }
            public RebindingOperation OnComplete(Action<RebindingOperation> callback) { _onComplete = callback; return this; }

            /// <summary>
            /// Unity throws when the action being rebound is still enabled. This Start has no such
            /// check and only enlists the operation to receive actuations from InputDevices.
            /// </summary>
            public RebindingOperation Start()
            {
                if (!InputDevices.rebinds.Contains(this)) InputDevices.rebinds.Add(this);
                _candidate = null;
                return this;
            }

            public void Cancel()
            {
                if (!InputDevices.rebinds.Remove(this)) return;
                _onCancel?.Invoke(this);
            }

            public void Dispose() => InputDevices.rebinds.Remove(this);

            internal void Actuated(InputControl control)
            {
                if (_cancelPath != null && InputDevices.Matches(control, _cancelPath)) { Cancel(); return; }
                foreach (string p in _excluded) if (InputDevices.Matches(control, p)) return;
                if (_required.Count > 0 && !_required.Exists(p => InputDevices.Matches(control, p))) return;
                _candidate = control;
                _matchedAt = Time.unscaledTime;
                if (_wait <= 0f) Complete();
            }

            internal void Tick()
            {
                if (_candidate != null && Time.unscaledTime - _matchedAt >= _wait) Complete();
            }

            void Complete()
            {
                if (!InputDevices.rebinds.Remove(this)) return;
                action.ApplyBindingOverride(bindingIndex, _candidate.path);
                _onComplete?.Invoke(this);
            }
        }
    }
}
