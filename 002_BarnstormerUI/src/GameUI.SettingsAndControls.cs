/*
 * Builds the whole interface when the object starts and supplies the settings and controls
 * overlays, interactive rebinding of input bindings, and small widget helpers. Start clears the
 * document root, builds every screen, adds the overlay layer and the toast on top, subscribes to
 * flow and settings events, and then shows the screen for the flow's current state. Each settings
 * row reads its value through a getter and writes through a setter that saves GameSettings at
 * once. The controls overlay lists the bindings that belong to one device tab. Choosing a binding
 * disables the action map until FinishRebind enables it again. Switching a tab or resetting
 * rebuilds the page by calling OpenOverlay again, and read-only properties expose what the screens
 * show to tests.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Barnstormer.Flight;
using Barnstormer.Game;
using MacPlugins;

namespace Barnstormer.UI
{
    // The whole game's interface, built in code around the UI Toolkit document and drawn with the
    // stylesheet. One UIDocument carries the whole interface: title, game, map, briefing, results
    // and the in-game overlays.
    public sealed partial class GameUI : MonoBehaviour
    {
        /// <summary>
        /// Order matters here: the root is emptied and styled first, the screens are built next,
        /// and only after them come the overlay host and the toast. UI Toolkit draws later children
        /// over earlier ones, so overlays sit above the screens and the toast above everything.
        /// </summary>
        private void Start()
        {
            _doc = GetComponent<UIDocument>();
            _flow = GameFlow.Instance;
            _root = _doc.rootVisualElement;
            // Clearing drops anything the UIDocument's own asset put in the root, so the tree
            // holds only what this code builds.
            _root.Clear();
            if (styleSheet != null) _root.styleSheets.Add(styleSheet);
            _root.AddToClassList("bs-root");
            if (bodyFont != null) _root.style.unityFontDefinition = new StyleFontDefinition(bodyFont);
            _root.pickingMode = PickingMode.Ignore;          // clicks fall through; widgets opt in

            BuildHud();
            BuildMap();
            BuildTitle();
            BuildIntro();
            BuildBriefing();
            BuildLetter();
            BuildResult();
            BuildPause();

            // The loading screen goes through MakeScreen like the others, so it starts hidden and
            // is a child of the root.
            _loading = MakeScreen("bs-dim");
            _loading.Add(Text("Warming the engine…", "bs-line"));
            _loading.Add(Prerelease());
            // The host is added after every screen built above, so overlays placed in it draw over
            // those screens.
            _overlayHost = new VisualElement();
            _overlayHost.AddToClassList("bs-layer");
            _overlayHost.pickingMode = PickingMode.Ignore;  // transparent to clicks; only the overlay widgets opt in
            _root.Add(_overlayHost);

            // The toast is added last so it draws above overlays. It spans the full width, sits 24
            // from the bottom and stays hidden until Toast is called.
            _toast = new Label();
            _toast.AddToClassList("bs-notice");
            _toast.style.position = Position.Absolute;
            _toast.style.bottom = 24; _toast.style.left = 0; _toast.style.right = 0;
            _toast.style.display = DisplayStyle.None;
            _toast.pickingMode = PickingMode.Ignore;
            _root.Add(_toast);

            // Esc (the UI module's Cancel) closes whatever overlay is open.
            _root.RegisterCallback<NavigationCancelEvent>(_ =>
            {
                // Cancel with no overlay open does nothing here.
                if (_overlay != GameUI.Overlay.None) CloseOverlay(true);
            }, TrickleDown.NoTrickleDown);

            // OnState receives the previous and the new state. The other handlers follow the
            // flow's pause, sortie events and forgotten fixes.
            _flow.StateChanged += OnState;
            _flow.PauseChanged += OnPause;
            _flow.SimEventRaised += OnSortieEvent;
            _flow.FixesForgotten += ForgetFixes;
            if (TestMode.Instance != null) TestMode.Instance.Said += words => Toast(words, 3f);
            // GameSettings.Changed is static, so these two handlers are removed again in
            // OnDestroy.
            GameSettings.Changed += ApplyScale;
            GameSettings.Changed += ApplyDisplay;
            // Both are applied once now, so the saved scale and display settings take effect
            // before any change is made.
            ApplyScale();
            ApplyDisplay();
            BuildHero();
            // Passing Boot as the previous state shows the screen for whatever state the flow is
            // already in when the interface starts.
            OnState(FlowState.Boot, _flow.State);
        }

        private void OnDestroy()
        {
            // The alarm picture is a Unity object this class holds, so it is destroyed along with
            // the interface.
            if (_alarmPicture != null) Destroy(_alarmPicture);
            EndHero();
            GameSettings.Changed -= ApplyScale;
            GameSettings.Changed -= ApplyDisplay;
        }

        // Test hooks: the rows of the controls screen and the tab it shows.
        public List<string> ControlRows => new List<string>(_controlRows);
        /// <summary>
        /// With no tab chosen yet this reports Keyboard, even though BuildControls would pick by
        /// which devices are present.
        /// </summary>
        public ControlsTab ControlsTabShown => _controlsTab ?? ControlsTab.Keyboard;
        public IReadOnlyList<string> ControlsTabNames => TabNames;

        /// <summary>Test hook: open the controls overlay straight on one of its pages.</summary>
        public void DebugOpenControls(ControlsTab tab) { _controlsTab = tab; OpenOverlay(Overlay.Controls); }

        /// <summary>The page a binding belongs to, by its device path: a controller button, a
        /// joystick control, or otherwise the Keyboard page.</summary>
        public static ControlsTab TabOf(string path)
        {
            // A null path counts as empty and so lands on Keyboard. For example,
            // "<Gamepad>/buttonSouth" gives Controller, "<Joystick>/trigger" gives Joystick, and
            // "<Mouse>/leftButton" gives Keyboard.
            path ??= "";
            if (path.StartsWith("<Gamepad>")) return ControlsTab.Controller;
            if (path.StartsWith("<Joystick>")) return ControlsTab.Joystick;
            return ControlsTab.Keyboard;
        }

        private void BuildSettings(VisualElement screen)
        {
            // The rows capture this settings object. Resetting reopens the overlay so the rows are
            // built again and read the settings afresh.
            GameSettings st = GameSettings.Current;

            var panel = new VisualElement();
            panel.AddToClassList("bs-panel");
            screen.Add(panel);

            panel.Add(Text("Settings", "bs-heading", titleFace: true));
            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.AddToClassList("bs-scroll");
            panel.Add(scroll);
            Follow(scroll);
            VisualElement rows = scroll.contentContainer;

            // The first row is kept so it can take focus at the end.
            var first = Cycle(rows, "Graphics", new[] { "Performance", "Balanced", "Cinematic" },
                () => (int)st.graphics,
                i => { st.graphics = (GraphicsTier)i; GameSettings.Save(); });

            // "Native" first, then every distinct screen size at least 1280 wide.
            var sizes = new List<Vector2Int> { new Vector2Int(0, 0) };
            // sizes and names run in parallel, so the index the Cycle reports is an index into
            // sizes, and entry 0 (0 × 0) stands for Native. For example, 1920×1080 at 60 Hz and at
            // 144 Hz give one entry, and 1024×768 is skipped.
            var names = new List<string> { "Native" };
            foreach (Resolution r in Screen.resolutions)
            {
                var size = new Vector2Int(r.width, r.height);
                if (r.width >= 1280 && !sizes.Contains(size))
                {
                    sizes.Add(size);
                    names.Add(string.Format("{0} x {1}", r.width, r.height));
                }
            }
            // When the saved size is not offered, IndexOf returns -1 and Max turns it into 0, so
            // the row shows Native. Picking Native stores 0 × 0.
            Cycle(rows, "Resolution", names.ToArray(),
                () => Mathf.Max(0, sizes.IndexOf(new Vector2Int(st.resolutionWidth, st.resolutionHeight))),
                i => { st.resolutionWidth = sizes[i].x; st.resolutionHeight = sizes[i].y; GameSettings.Save(); });
            Toggle(rows, "Fullscreen", () => st.fullscreen, v => { st.fullscreen = v; GameSettings.Save(); });

            // Volumes run from 0 to 1 and show as percentages, for example 0.75 shows as "75%".
            SliderRow(rows, "Master volume", 0f, 1f, () => st.masterVolume,
                v => { st.masterVolume = v; GameSettings.Save(); }, v => Mathf.RoundToInt(v * 100f) + "%");
            SliderRow(rows, "Music volume", 0f, 1f, () => st.musicVolume,
                v => { st.musicVolume = v; GameSettings.Save(); }, v => Mathf.RoundToInt(v * 100f) + "%");
            SliderRow(rows, "Effects volume", 0f, 1f, () => st.effectsVolume,
                v => { st.effectsVolume = v; GameSettings.Save(); }, v => Mathf.RoundToInt(v * 100f) + "%");
            SliderRow(rows, "Voice volume", 0f, 1f, () => st.voiceVolume,
                v => { st.voiceVolume = v; GameSettings.Save(); }, v => Mathf.RoundToInt(v * 100f) + "%");

            // This row, and the window-shape row below, appear only in test mode.
            if (TestMode.Active)
                Toggle(rows, "Arrow to the enemy", () => st.enemyPointer, v => { st.enemyPointer = v; GameSettings.Save(); });
            Toggle(rows, "Cockpit window", () => st.cockpitWindow, v => { st.cockpitWindow = v; GameSettings.Save(); });
            if (TestMode.Active)
                Cycle(rows, "Cockpit window shape", new[] { "Rectangle", "Circle", "Half circle" },
                    () => st.cockpitWindowShape,
                    i => { st.cockpitWindowShape = i; GameSettings.Save(); });

            // The camera distance ranges from 50 to 350 metres and shows rounded, for example
            // 127.6 shows as "128 m".
            SliderRow(rows, "Camera: furthest distance", 50f, 350f, () => st.cameraMaxDistance,
                v => { st.cameraMaxDistance = v; GameSettings.Save(); }, v => Mathf.RoundToInt(v) + " m");
            // The trace length shows one decimal place, for example 3.27 shows as "3.3 s".
            SliderRow(rows, "Trace length", 0f, 10f, () => st.traceSeconds,
                v => { st.traceSeconds = v; GameSettings.Save(); }, v => v.ToString("0.0") + " s");

            // Difficulty is stored as the index itself: 0 is Cadet, 1 is Pilot and 2 is Ace.
            Cycle(rows, "Difficulty", new[] { "Cadet", "Pilot", "Ace" },
                () => st.difficulty,
                i => { st.difficulty = i; GameSettings.Save(); });
            // The cycle index maps to a bool: 1 means Imperial and 0 means Metric.
            Cycle(rows, "Distances", new[] { "Metric", "Imperial" },
                () => st.imperial ? 1 : 0,
                i => { st.imperial = i == 1; GameSettings.Save(); });
            Toggle(rows, "Invert pitch", () => st.invertPitch, v => { st.invertPitch = v; GameSettings.Save(); });
            Toggle(rows, "Toggle fire", () => st.toggleFire, v => { st.toggleFire = v; GameSettings.Save(); });
            Toggle(rows, "Camera shake", () => st.cameraShake, v => { st.cameraShake = v; GameSettings.Save(); });
            Toggle(rows, "Reduced motion", () => st.reducedMotion, v => { st.reducedMotion = v; GameSettings.Save(); });
            // The interface size runs from 0.8 to 1.5 and shows as 80% to 150%.
            SliderRow(rows, "Interface size", 0.8f, 1.5f, () => st.uiScale,
                v => { st.uiScale = v; GameSettings.Save(); }, v => Mathf.RoundToInt(v * 100f) + "%");

            Label flight = Text("Ace flies her as she was: the rotary's torque and gyroscope (she turns quicker to the right, nose down, and wants left rudder both ways), spins, wings and an engine that can be broken, and a take-off that swings.", "bs-small");
            flight.style.maxWidth = 860f;
            flight.style.alignSelf = Align.Center;
            panel.Add(flight);
            Label markers = Text("Pilot and Ace: nothing on the screen points to the objective or the enemy. Find them with the map and your eyes; only the way home is marked.", "bs-small");
            markers.style.maxWidth = 860f;
            markers.style.alignSelf = Align.Center;
            panel.Add(markers);
            // The note appears only when settings are opened away from the title screen.
            if (_flow.State != FlowState.Title)
                panel.Add(Text("Difficulty applies from the next duel.", "bs-small"));

            var def = new VisualElement();
            def.style.flexDirection = FlexDirection.Row;
            def.style.marginTop = 12;
            def.Add(Btn("Reset to defaults", () => { GameSettings.ResetToDefaults(); OpenOverlay(Overlay.Settings); }, small: true));
            def.Add(Btn("Back", () => CloseOverlay(), small: true));
            panel.Add(def);

            // Focus is scheduled 50 ms later rather than set now, and it goes through FocusQuietly
            // so opening the panel plays no Click.
            first.schedule.Execute(() => FocusQuietly(first)).StartingIn(50);
        }

        // The tabs show bindings only: Keyboard the keys (mouse included), Controller the gamepad,
        // Joystick the stick and throttle.
        private void BuildControls(VisualElement screen)
        {
            PlayerControls pc = _flow.Controls;
            // A tab already chosen is kept. Otherwise the choice goes to Controller if a gamepad
            // is present, then Joystick, then Keyboard. Storing it means a rebuild opens on the
            // same page.
            ControlsTab tab = _controlsTab ?? (PlayerControls.GamepadPresent ? ControlsTab.Controller
                : PlayerControls.JoystickPresent ? ControlsTab.Joystick : ControlsTab.Keyboard);
            _controlsTab = tab;

            var panel = new VisualElement();
            panel.AddToClassList("bs-panel");
            screen.Add(panel);

            panel.Add(Text("Controls", "bs-heading", titleFace: true));
            var tabs = new VisualElement();
            tabs.style.flexDirection = FlexDirection.Row;
            tabs.style.justifyContent = Justify.Center;
            tabs.style.marginBottom = 6;
            panel.Add(tabs);
            Button tabButton = null;
            // The cast ties the i-th tab name to ControlsTab value i, so TabNames must follow the
            // enum's order.
            for (int i = 0; i < TabNames.Length; i++)
            {
                ControlsTab which = (ControlsTab)i;
                // A tab click stores the tab and reopens the overlay, which builds this page again
                // for the new tab.
                var b = Btn(TabNames[i], () => { _controlsTab = which; OpenOverlay(Overlay.Controls); }, small: true);
                b.AddToClassList("bs-tab");
                if (which == tab) { b.AddToClassList("bs-tab-on"); tabButton = b; }
                tabs.Add(b);
            }
            panel.Add(Text(tab == ControlsTab.Keyboard
                    ? "Select a binding, then press the new key. Esc cancels."
                    : tab == ControlsTab.Controller
                        ? "Select a binding, then press the new button or move the stick. Esc cancels."
                        : "Select a binding, then press the new button or move the axis. Esc cancels.", "bs-small"));

            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.AddToClassList("bs-scroll");
            panel.Add(scroll);
            Follow(scroll);
            Button firstRow = null;
            _controlRows.Clear();
            // Every binding of every action in the map whose path falls on this tab becomes a row.
            // Composite parents are skipped.
            foreach (InputAction action in pc.map.actions)
            {
                var bindings = action.bindings;
                for (int b = 0; b < bindings.Count; b++)
                {
                    InputBinding bind = bindings[b];
                    if (bind.isComposite) continue;      // "2DVector" and the like — their halves show instead
                    string p = bind.path ?? "";
                    if (TabOf(p) != tab) continue;
                    string label = action.name;
                    // On the controller and joystick tabs a whole-axis binding gets a stick label,
                    // and the rudder gets "Rudder (twist)" only on the Joystick tab. Other actions
                    // keep their action name.
                    if (!bind.isPartOfComposite && tab != ControlsTab.Keyboard)
                    {
                        if (action == pc.pitch) label = "Pitch (stick)";
                        else if (action == pc.roll) label = "Bank (stick)";
                        else if (action == pc.throttle) label = "Throttle (stick)";
                        else if (action == pc.turnCamera) label = "Turn camera (stick)";
                        else if (action == pc.yaw && tab == ControlsTab.Joystick) label = "Rudder (twist)";
                    }
                    else if (bind.isPartOfComposite)
                    {
                        // The part name is compared without regard to case, and any part not named
                        // "positive", such as "negative", takes the second label.
                        bool positive = string.Equals(bind.name, "positive",
                            StringComparison.OrdinalIgnoreCase);
                        if (action == pc.pitch) label = positive ? "Pitch: pull back" : "Pitch: push forward";
                        else if (action == pc.throttle) label = positive ? "Throttle up" : "Throttle down";
                        else if (action == pc.roll) label = positive ? "Bank right" : "Bank left";
                        else if (action == pc.yaw) label = positive ? "Rudder right" : "Rudder left";
                        else if (action == pc.turnCamera) label = positive ? "Turn camera right" : "Turn camera left";
                    }
                    // TabOf puts mouse paths on the Keyboard tab, so this suffix tells them apart
                    // from keys.
                    if (p.StartsWith("<Mouse>")) label += "  (mouse)";
                    // The labels are recorded in row order for the ControlRows test hook.
                    _controlRows.Add(label);
                    var row = Row(scroll.contentContainer, label);
                    int bi = b; var act = action;        // per-iteration copies for the click closure
                    // btn is declared before it is assigned so the click closure can pass this
                    // same button to BeginRebind.
                    Button btn = null;
                    btn = Btn(BindingText(act, bi), () => BeginRebind(act, bi, btn));
                    row.Add(btn);
                    if (firstRow == null) firstRow = btn;
                }
            }
            if (tab == ControlsTab.Joystick)
            {
                // This extra row exists only on the Joystick tab and is also recorded in
                // _controlRows.
                Cycle(scroll.contentContainer, "Throttle lever reads", new[] { "Forward is full", "Back is full" },
                    () => GameSettings.Current.throttleLeverReversed ? 1 : 0,
                    i => { GameSettings.Current.throttleLeverReversed = i == 1; GameSettings.Save(); });
                _controlRows.Add("Throttle lever reads");
                if (!PlayerControls.JoystickPresent)
                    panel.Add(Text("No joystick detected.", "bs-notice"));
            }
            else if (tab == ControlsTab.Controller)
                panel.Add(Text(PlayerControls.GamepadPresent
                        ? MacControllerBridge.Status + "."
                        : "No controller detected.", "bs-notice"));
            var def = new VisualElement();
            def.style.flexDirection = FlexDirection.Row;
            def.style.marginTop = 12;
            // After the bindings are reset, the overlay is reopened so every row shows the
            // restored binding.
            def.Add(Btn("Reset to defaults", () => { _flow.Controls.ResetBindings(); OpenOverlay(Overlay.Controls); }, small: true));
            def.Add(Btn("Back", () => CloseOverlay(), small: true));
            panel.Add(def);

            // Focus the active tab when asked to, otherwise the first binding.
            Button focus = _focusTab && tabButton != null ? tabButton : firstRow ?? tabButton;
            // The request to focus the tab lasts one build. Otherwise focus goes to the first
            // binding, or to the tab button when the tab has no bindings.
            _focusTab = false;
            if (focus != null) focus.schedule.Execute(() => FocusQuietly(focus)).StartingIn(50);
        }

        // What to show in a row's button: the binding's display string without interactions, or
        // "—" when there is none.
        private static string BindingText(InputAction action, int bindingIndex)
        {
            // Interactions are left out, and an empty display string becomes "—" so the button
            // never shows blank.
            string s = action.GetBindingDisplayString(bindingIndex, InputBinding.DisplayStringOptions.DontIncludeInteractions);
            return string.IsNullOrEmpty(s) ? "—" : s;
        }

        // Listens for the new control on the device of the binding's own tab. Esc cancels and
        // leaves the binding alone.
        private void BeginRebind(InputAction action, int bindingIndex, Button button)
        {
            // Cancelling a running operation runs its OnCancel and so FinishRebind, which enables
            // the map and restores that button's text. That must happen before the map is disabled
            // again below.
            _rebind?.Cancel();
            PlayerControls pc = _flow.Controls;
            ControlsTab tab = TabOf(action.bindings[bindingIndex].path);
            button.text = tab == ControlsTab.Keyboard ? "Press a key…" : "Press a button…";
            // The Input System's interactive rebinding needs the action to be disabled, and the
            // whole map is switched off so no flight input fires while it listens.
            pc.map.Disable();

            // Mouse and pointer position and delta are excluded so merely moving the mouse cannot
            // become a binding. After a match the operation waits 0.1 s for a better one.
            var op = action.PerformInteractiveRebinding(bindingIndex)
                .WithCancelingThrough("<Keyboard>/escape")
                .WithControlsExcluding("<Mouse>/position")
                .WithControlsExcluding("<Mouse>/delta")
                .WithControlsExcluding("<Pointer>/position")
                .WithControlsExcluding("<Pointer>/delta")
                .OnMatchWaitForAnother(0.1f);
            // Each tab rebinds within its own device.
            if (tab == ControlsTab.Controller)
                op.WithControlsHavingToMatchPath("<Gamepad>");
            else if (tab == ControlsTab.Joystick)
                op.WithControlsHavingToMatchPath("<Joystick>");
            else
                op.WithControlsExcluding("<Gamepad>").WithControlsExcluding("<Joystick>");

            // Both outcomes go through FinishRebind, and the flag tells it whether the new control
            // was accepted.
            _rebind = op
                .OnCancel(o => FinishRebind(o, action, bindingIndex, button, false))
                .OnComplete(o => FinishRebind(o, action, bindingIndex, button, true))
                .Start();
        }

        private void FinishRebind(InputActionRebindingExtensions.RebindingOperation op, InputAction action, int bindingIndex, Button button, bool completed)
        {
            // _rebind is cleared only if it still holds this operation, so a newer one started in
            // the meantime is kept.
            op.Dispose();
            if (_rebind == op) _rebind = null;
            PlayerControls pc = _flow.Controls;
            // The map is enabled again whatever the outcome, and overrides are saved only when a
            // new control was accepted.
            pc.map.Enable();
            if (completed)
                pc.SaveOverrides();
            // The text is refreshed only while the button is still in a panel, since the overlay
            // may have been closed or rebuilt in the meantime.
            if (button != null && button.panel != null) button.text = BindingText(action, bindingIndex);
        }

        // The title's lead button: on a blank slate a campaign is the first step; once a career is
        // in progress Continue is the way back in.
        private Button TitleFirst => _flow.CareerInProgress ? _titleContinue : _titleCampaign;

        // Test hooks: what the briefing, letter, result and title screens show.
        public string BriefingObjective => _briefObjective != null ? _briefObjective.text : null;
        public string BriefingTitle => _briefTitle != null ? _briefTitle.text : null;
        public string LetterBody => _letterBody != null ? _letterBody.text : null;
        public string LetterButton => _letterNext != null ? _letterNext.text : null;
        public bool LetterQuitShown => _letterQuit != null && _letterQuit.style.display != DisplayStyle.None;
        public bool LetterButtonIsALineOfType => _letterNext != null && _letterNext.ClassListContains("bs-prompt");
        public string ResultPrimary => _resPrimary != null ? _resPrimary.text : null;
        /// <summary>
        /// Unlike the other hooks, this returns "" rather than null when the fate line is hidden.
        /// </summary>
        public string TitleFate => _fateLine != null && _fateLine.style.display == DisplayStyle.Flex ? _fateLine.text : "";
        public bool LetterPictureShown => _letterPicture != null && _letterPicture.image != null
            && _letterPicture.resolvedStyle.display == DisplayStyle.Flex;
        public string ResultHeading => _resHeading != null ? _resHeading.text : null;
        /// <summary>
        /// This reads resolvedStyle, the computed display, so it reflects stylesheet rules as well
        /// as inline style.
        /// </summary>
        public string ContinueLabel => _titleContinue == null || _titleContinue.resolvedStyle.display != DisplayStyle.Flex
            ? null : _titleContinue.text;

        private static string Roman(int n)
        {
            // Numbers outside the table fall back to digits. For example, 0 gives "0", and 3 gives
            // Numerals[2].
            if (n < 1 || n > Numerals.Length) return n.ToString();
            return Numerals[n - 1];
        }

        private static string OpponentName(DuelDefinition duel)
        {
            // A single ace gives their own name. A pair with an empty pairName gives "A and B"
            // from both profiles, and otherwise the pair's set name is used.
            if (!duel.Pair) return duel.ace.profile.name;
            if (duel.pairName == "") return duel.ace.profile.name + " and " + duel.ace2.profile.name;
            return duel.pairName;
        }

        private static string Where(DuelDefinition duel)
        {
            // The scenery's card name and the weather's display name are joined by a middle dot.
            return Sceneries.ById(duel.scenery).cardName + " · " + WeatherLibrary.ById(duel.weather).displayName;
        }

        private VisualElement MakeScreen(string dimClass)
        {
            // No backdrop of its own; the screen element is transparent to clicks and only its
            // buttons opt in.
            var screen = new VisualElement();
            screen.AddToClassList("bs-screen");
            // A null dimClass adds only the base screen class.
            if (dimClass != null) screen.AddToClassList(dimClass);
            // Every screen starts hidden and is added to the root as it is made.
            screen.style.display = DisplayStyle.None;
            _root.Add(screen);
            return screen;
        }

        // The pre-release notice is built fresh each time it is asked for and remembered, so the
        // one on the showing screen can be found.
        private Label Prerelease()
        {
            // Each call adds one more label to _prerelease, so PrereleaseShown can check every
            // copy.
            Label word = Text(PrereleaseWords, "bs-prerelease", titleFace: true);
            _prerelease.Add(word);
            return word;
        }

        /// <summary>The notice that is showing somewhere: its words, or null when none is on screen.</summary>
        public string PrereleaseShown
        {
            get
            {
                // A notice counts as shown only when both it and its immediate parent resolve to
                // Flex. The first such notice's text is returned.
                foreach (Label word in _prerelease)
                    if (word.parent != null && word.parent.resolvedStyle.display == DisplayStyle.Flex
                        && word.resolvedStyle.display == DisplayStyle.Flex) return word.text;
                return null;
            }
        }

        private Label Text(string text, string cls, bool titleFace = false)
        {
            var l = new Label(text);
            l.AddToClassList(cls);
            // Labels never take clicks; the ones behind them do.
            l.pickingMode = PickingMode.Ignore;
            // The title face applies only when a title font is set; otherwise the stylesheet's
            // font stays.
            if (titleFace && titleFont != null)
                l.style.unityFontDefinition = new StyleFontDefinition(titleFont);
            return l;
        }

        // Every press plays Confirm; focus arriving on a button plays Click, unless a mouse button
        // is held or the focus was placed quietly in the last frame.
        private Button Btn(string text, Action onClick, bool small = false)
        {
            // Confirm plays before the click action runs, and a missing AudioDirector skips the
            // sound without stopping the action.
            var b = new Button(() => { AudioDirector.Instance?.Confirm(); onClick?.Invoke(); }) { text = text };
            b.AddToClassList("bs-button");
            if (small) b.AddToClassList("bs-button-small");
            b.RegisterCallback<FocusInEvent>(_ =>
            {
                var mouse = Mouse.current;
                // Focus that arrives while a mouse button is held comes from clicking, so it plays
                // no Click.
                if (mouse != null && (mouse.leftButton.isPressed || mouse.rightButton.isPressed)) return;
                // Focus within one frame of FocusQuietly stays silent. For example, a quiet focus
                // stamped on frame 500 silences FocusIn on frames 500 and 501, while frame 502
                // plays Click.
                if (Time.frameCount - _quietFocusFrame <= 1) return;
                AudioDirector.Instance?.Click();
            });
            return b;
        }

        // Placing focus on a button as a screen opens is bookkeeping, not the pilot's command, so
        // it makes no sound.
        private void FocusQuietly(VisualElement e)
        {
            if (e == null) return;
            // The frame is stamped before Focus so the FocusIn handler already sees it.
            _quietFocusFrame = Time.frameCount;
            e.Focus();
        }

        /// <summary>
        /// The helper ignores a null element and switches the inline display between Flex and None.
        /// </summary>
        private static void Show(VisualElement e, bool on) { if (e != null) e.style.display = on ? DisplayStyle.Flex : DisplayStyle.None; }

        // ----- toast ------------------------------------------------------------
        public string ToastText => _toast != null && _toast.style.display == DisplayStyle.Flex ? _toast.text : "";
        private void Toast(string message, float seconds = 5f)
        {
            // A new toast replaces any toast showing and restarts its timer from the given
            // seconds.
            _toast.text = message;
            _toast.style.display = DisplayStyle.Flex;
            _toastTimer = seconds;
        }
    }
}
