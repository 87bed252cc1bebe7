using System;
using System.Collections.Generic;
using Barnstormer.Flight;
using Barnstormer.Game;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Barnstormer.UI
{
    public sealed partial class GameUI : MonoBehaviour
    {
        public float OverlayScroll => _overlayScroll != null ? _overlayScroll.scrollOffset.y : 0f;
        /// <summary>
        /// The furthest the content can scroll is the content height less the viewport height. It
        /// is never negative, so a short list that fits the viewport gives 0.
        /// </summary>
        public float OverlayScrollMost => _overlayScroll != null
            ? Mathf.Max(0f, _overlayScroll.contentContainer.layout.height - _overlayScroll.contentViewport.layout.height)
            : 0f;
        public List<string> OverlayRows
        {
            get
            {
                var rows = new List<string>();
                if (_overlayScroll != null)
                    _overlayScroll.Query<Label>(className: "bs-row-label").ForEach(l => rows.Add(l.text));
                return rows;
            }
        }
        /// <summary>Is a row inside the viewport, so a click or a swallowed stick reaches the whole of it?</summary>
        public bool OverlayRowInView(int row)
        {
            var rows = _overlayScroll?.Query<VisualElement>(className: "bs-row").ToList();
            if (rows == null || row < 0 || row >= rows.Count) return false;
            Rect view = _overlayScroll.contentViewport.worldBound, mine = rows[row].worldBound;
            // The 1-unit slack lets a row whose edge lies on the viewport border, give or take
            // rounding, still count as in view.
            return mine.yMin >= view.yMin - 1f && mine.yMax <= view.yMax + 1f;
        }
        public void DebugChooseOverlayRow(int row)
        {
            // The debug handle takes the row's first focusable element rather than the row, because the row can be a
            // label at one side and its slider at the other (master volume, the persona sliders).
            var rows = _overlayScroll?.Query<VisualElement>(className: "bs-row").ToList();
            if (rows == null || row < 0 || row >= rows.Count) return;
            rows[row].Query<VisualElement>().Where(v => v.focusable && v.canGrabFocus).First()?.Focus();
        }

        // Whenever a row in the scrolling menu takes focus, bring it into view, so moving between
        // rows with the pad sees the caption go with it.
        void Follow(ScrollView scroll)
        {
            _overlayScroll = scroll;
            scroll.RegisterCallback<FocusInEvent>(e =>
            {
                // Focus landing on the ScrollView itself is not a row, so it is ignored.
                if (!(e.target is VisualElement row) || row == scroll) return;
                while (row.parent != null && row.parent != scroll.contentContainer) row = row.parent;
                // The focus came from something outside the scrolled rows, so nothing is scrolled.
                if (row.parent != scroll.contentContainer) return;
                // Deferred so the layout has settled before ScrollTo measures. The panel check
                // skips the scroll if the overlay was cleared in the meantime.
                scroll.schedule.Execute(() => { if (scroll.panel != null) scroll.ScrollTo(row); });
            });
        }

        // Drive the overlay's ScrollView with the right stick, so a pad scrolls without mouse or keys.
        // The stick is deadzoned and time-scaled, so a held deflection is a steady pull.
        void ScrollOverlayWithStick()
        {
            if (_overlay == Overlay.None || _overlayScroll == null || _overlayScroll.panel == null) return;
            float y = Gamepad.current?.rightStick.ReadValue().y ?? 0f;
            // A stick deflection under 0.25 is treated as rest, so drift on a worn stick does not
            // creep the list.
            if (Mathf.Abs(y) < 0.25f) return;
            var o = _overlayScroll.scrollOffset;
            // Moves the offset opposite the stick's y, so pushing up lowers the offset and shows
            // earlier rows. At 900 units a second, a full deflection for one 60 fps frame moves
            // about 15. The clamp keeps it between the top and OverlayScrollMost.
            o.y = Mathf.Clamp(o.y - y * 900f * Time.unscaledDeltaTime, 0f, OverlayScrollMost);
            _overlayScroll.scrollOffset = o;
        }

        void OpenOverlay(Overlay which)
        {
            _overlay = which;
            // Clearing the old scroll first means a screen that never calls Follow leaves the
            // stick scroll and the row queries inert.
            _overlayScroll = null;
            _overlayHost.Clear();
            // The host catches pointer input only while an overlay is open. CloseOverlay sets it
            // back to Ignore so clicks reach the menus beneath.
            _overlayHost.pickingMode = PickingMode.Position;
            Show(_title, false);
            Show(_pause, false);

            var screen = new VisualElement();
            screen.AddToClassList("bs-screen");
            screen.AddToClassList("bs-dim");
            _overlayHost.Add(screen);
            if (which == Overlay.Settings) BuildSettings(screen);
            else if (which == Overlay.Controls) BuildControls(screen);
            else if (which == Overlay.FreeDuel) BuildFreeDuel(screen);
            else if (which == Overlay.CampaignMode) BuildCampaignMode(screen);
            else if (which == Overlay.Abandon) BuildAbandon(screen);
            else BuildNewCampaign(screen);
        }

        void CloseOverlay(bool restore = true)
        {
            // Cancels a rebind in progress even when no overlay is open, before the early return.
            _rebind?.Cancel();
            if (_overlay == Overlay.None) return;
            _overlay = Overlay.None;
            _overlayScroll = null;
            _overlayHost.Clear();
            _overlayHost.pickingMode = PickingMode.Ignore;
            if (!restore) return;   // cross-fade hands focus to the new decision, not the menu we left
            // Focus is given back to whichever menu the flow is in. In any other state, nothing is
            // shown or focused.
            if (_flow.State == FlowState.Title)
            {
                Show(_title, true);
                FocusQuietly(TitleFirst);
            }
            else if (_flow.Paused)
            {
                Show(_pause, true);
                FocusQuietly(_pauseFirst);
            }
        }
        #region Free Duel
        /// <summary>What the Free Duel screen has chosen, in id order, for the game and for the tests.</summary>
        public string[] FreeDuelChoice => new[]
        {
            Sceneries.All[_fdScenery].id, WeatherLibrary.Ids[_fdWeather],
            _flow.data.aces[_fdAce].profile.id,
            _fdSecond > 0 ? _flow.data.aces[_fdSecond - 1].profile.id : null
        };

        /// <summary>A picker row: a label, the value's name, and a click that hands the next choice over.</summary>
        Button Choice(VisualElement parent, string label, Func<string> text, Action next)
        {
            var row = Row(parent, label);
            Button b = null;
            // b is declared first so the click handler can refer to the button and rewrite its
            // text after next() has advanced the choice.
            b = Btn(text(), () => { next(); b.text = text(); }, false);
            row.Add(b);
            return b;
        }

        /// <summary>The Free Duel screen: what you are flying, and against whom, is yours to choose.</summary>
        void BuildFreeDuel(VisualElement screen)
        {
            var aces = _flow.data.aces;
            var weathers = WeatherLibrary.Ids;
            var panel = new VisualElement();
            panel.AddToClassList("bs-panel");
            screen.Add(panel);
            panel.Add(Text("FREE DUEL", "bs-heading", titleFace: true));

            var first = Choice(panel, "Scenery", () => Sceneries.All[_fdScenery].displayName, () => _fdScenery = (_fdScenery + 1) % Sceneries.All.Length);
            Choice(panel, "Weather", () => weathers[_fdWeather], () => _fdWeather = (_fdWeather + 1) % weathers.Length);
            Choice(panel, "Opponent", () => aces[_fdAce].profile.rank + " " + aces[_fdAce].profile.name, () => _fdAce = (_fdAce + 1) % aces.Length);
            // There are aces.Length + 1 positions here: 0 means no second opponent, and n means
            // aces[n - 1]. With 3 aces it cycles 0, 1, 2, 3, 0.
            Choice(panel, "Second opponent", () => _fdSecond == 0 ? "None" : aces[_fdSecond - 1].profile.rank + " " + aces[_fdSecond - 1].profile.name, () => _fdSecond = (_fdSecond + 1) % (aces.Length + 1));

            var note = Text("Free duels do not count toward decorations.", "bs-small");
            note.style.marginTop = 14f;
            note.style.marginBottom = 14f;
            panel.Add(note);

            var actions = new VisualElement { style = { flexDirection = FlexDirection.Row, marginTop = 12f } };
            panel.Add(actions);
            // CloseOverlay(false) skips putting focus back on a menu, because the duel is
            // starting.
            actions.Add(Btn("Fly", () => { CloseOverlay(false); string[] c = FreeDuelChoice; _flow.StartFreeDuel(c[0], c[1], c[2], c[3]); }, true));
            actions.Add(Btn("Back", () => CloseOverlay(true), true));
            // Take the focus once the screen is mounted, so a controller pilot arrives at the scenery.
            first.schedule.Execute(() => first.Focus()).StartingIn(50);
        }
        #endregion

        #region Controls & Settings

        /// <summary>A fresh campaign overwrites the progress so far, so it asks before it goes, and the safe
        /// answer wears the cursor.</summary>
        void BuildNewCampaign(VisualElement screen)
        {
            var panel = new VisualElement();
            panel.AddToClassList("bs-panel");
            screen.Add(panel);
            // CareerNextMission is shown plus one, so a stored 0 reads as Mission 1.
            var words = Text($"Start a new campaign? Your progress to Mission {_flow.CareerNextMission + 1} will be lost.", "bs-line");
            words.style.marginBottom = 22f;
            panel.Add(words);
            var actions = new VisualElement { style = { flexDirection = FlexDirection.Row, marginTop = 12f } };
            panel.Add(actions);
            actions.Add(Btn("Start new", () => OpenOverlay(Overlay.CampaignMode), true));
            var keep = Btn("Keep it", () => CloseOverlay(true), true);
            actions.Add(keep);
            keep.schedule.Execute(() => FocusQuietly(keep)).StartingIn(50);   // the safe answer wears the cursor
        }

        /// <summary>The two ways of flying a campaign are offered plainly, so no
        /// pilot begins one that turns out to be something else.</summary>
        void BuildCampaignMode(VisualElement screen)
        {
            var panel = new VisualElement();
            panel.AddToClassList("bs-panel");
            screen.Add(panel);
            panel.Add(Text("HOW WILL YOU FLY IT?", "bs-kicker", titleFace: true));

            var normal = Btn("Standard", () => { CloseOverlay(false); _flow.StartCareer(false); }, false);
            normal.style.marginTop = 22f;
            panel.Add(normal);
            panel.Add(Text("A machine lost is a machine lost: another is waiting on the field, and the mission is flown again.", "bs-small"));

            var ironman = Btn("Ironman", () => { CloseOverlay(false); _flow.StartCareer(true); }, false);
            ironman.style.marginTop = 18f;
            panel.Add(ironman);
            panel.Add(Text("One life. Come down anywhere in one piece and you fly it again; on their side of the lines you are taken prisoner. Shot down, or killed in a crash, and the campaign is over. It cannot be changed afterwards.", "bs-small"));

            var back = Btn("Back", () => CloseOverlay(), true);
            back.style.marginTop = 18f;
            panel.Add(back);
            normal.schedule.Execute(() => FocusQuietly(normal)).StartingIn(50);
        }

        void BuildAbandon(VisualElement screen)
        {
            var panel = new VisualElement();
            panel.AddToClassList("bs-panel");
            screen.Add(panel);
            panel.Add(Text("ABANDON THE SORTIE?", "bs-kicker", titleFace: true));
            var words = Text("A pilot who does not come back from a sortie is posted missing. With one life, that is the end of the campaign.", "bs-line");
            words.style.marginTop = 16f;
            words.style.marginBottom = 22f;
            panel.Add(words);
            var actions = new VisualElement { style = { flexDirection = FlexDirection.Row, justifyContent = Justify.Center } };
            panel.Add(actions);
            var keep = Btn("Keep flying", () => CloseOverlay(), true);          // the default: the cursor is here, not on Abandon
            actions.Add(keep);
            actions.Add(Btn("Abandon", () => { CloseOverlay(false); _flow.AbandonSortie(); }, true));
            keep.schedule.Execute(() => FocusQuietly(keep)).StartingIn(50);
        }

        VisualElement Row(VisualElement parent, string label)
        {
            var row = new VisualElement();
            row.AddToClassList("bs-row");
            row.Add(Text(label, "bs-row-label"));
            parent.Add(row);
            return row;
        }

        /// <summary>A full-width setting row: click it to step through the choices.</summary>
        Button Cycle(VisualElement parent, string label, string[] options, Func<int> get, Action<int> set)
        {
            var row = Row(parent, label);
            Button b = null;
            // The stored index is clamped for the label only, so a value out of range still shows
            // a real option. The click then steps from the raw get().
            b = Btn(options[Mathf.Clamp(get(), 0, options.Length - 1)],
                () => { int i = (get() + 1) % options.Length; set(i); b.text = options[i]; GameSettings.Save(); }, false);
            row.Add(b);
            return b;
        }

        void Toggle(VisualElement parent, string label, Func<bool> get, Action<bool> set)
        {
            // Off is index 0 and On is index 1, so the cycle maps to the bool both ways.
            Cycle(parent, label, new[] { "Off", "On" }, () => get() ? 1 : 0, v => set(v == 1));
        }

        void SliderRow(VisualElement parent, string label, float min, float max,
            Func<float> get, Action<float> set, Func<float, string> format)
        {
            var row = Row(parent, label);
            var value = Text(format(get()), "bs-small");
            value.style.width = 70f;
            var slider = new Slider(min, max) { value = get() };
            slider.AddToClassList("bs-slider");
            // Dragging applies the value live and notifies listeners, but does not save. Saving
            // waits until the pointer is released or focus leaves, so a drag is not written once
            // per frame.
            slider.RegisterValueChangedCallback(e => { set(e.newValue); value.text = format(e.newValue); GameSettings.NotifyChanged(); });
            slider.RegisterCallback<FocusOutEvent>(_ => GameSettings.Save());
            slider.RegisterCallback<PointerUpEvent>(_ => GameSettings.Save());
            row.Add(value);
            row.Add(slider);
        }
        #endregion

        #region Paper drawing for the headline alarms
        // Drawn shapes that mean what they say, for what a pilot is too busy to work out: the airframe going (a
        // cross), the gun on the target (a marked ring), and a course broken into dashes.

        // Hand-bent, hand-broken lines. A drawn line measured with a ruler is the computer's tell
        // that it was not made by anyone, so no mark goes down as a perfect circle, a straight cross at
        // forty-five degrees, or unbroken dashes.

        /// <summary>A ring drawn the way a hand draws a circle - not quite round, not quite closed,
        /// and not the same line twice.</summary>
        static void HandRing(Painter2D p, Vector2 c, float r, Color colour, float width, bool dashed = false)
        {
            // Every random value is taken from Hand with the centre as input, so the same mark is
            // drawn the same way each frame instead of shimmering.
            float a0 = Hand(c, 1) * Mathf.PI * 2;                  // where each hand begins
            float gap = 0.22f + 0.25f * Hand(c, 2);                // a small circle is never closed, and never all of it
            float tilt = 0.1f * (Hand(c, 3) - 0.5f);               // a line that is not round widens one way
            float wobble = Hand(c, 4) * Mathf.PI;
            // The point count grows with the radius, about 1.1 per unit, and is held between 18
            // and 110. A radius of 4.2 gets 18 points, and a radius of 50 gets 55.
            int n = Mathf.Clamp(Mathf.CeilToInt(r * 1.1f), 18, 110);
            var pts = new Vector2[n + 1];
            for (int i = 0; i <= n; i++)
            {
                float u = i / (float)n;
                // A solid ring sweeps a full turn plus the gap fraction, so its ends overlap
                // rather than meet. A dashed ring sweeps exactly one turn.
                float a = a0 + (Mathf.PI * 2 + (dashed ? 0f : gap)) * u;
                // The radius takes an oval term from tilt, a per-point jitter of ±1.75%, and for
                // solid rings a 5% outward creep from start to end. The creep keeps the
                // overlapping end off the start.
                float rr = r * (1f + tilt * Mathf.Cos(2 * (a - wobble)) + 0.035f * (Hand(c, 10 + i % 23) - 0.5f) + (dashed ? 0f : 0.05f * u));
                pts[i] = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rr;
            }
            p.strokeColor = colour;
            p.lineWidth = width;
            p.lineCap = LineCap.Round;
            p.lineJoin = LineJoin.Round;
            if (!dashed)
            {
                p.BeginPath();
                p.MoveTo(pts[0]);
                for (int i = 1; i <= n; i++) p.LineTo(pts[i]);
                p.Stroke();
                return;
            }
            // Each dash spans seg points, at least 3, followed by a skip of about half a dash.
            // With n = 55 this gives seg = 3 and a step of 5 points.
            int seg = Mathf.Max(3, n / 18);
            for (int i = 0; i < n; i += seg + seg / 2 + 1)
            {
                p.BeginPath();
                p.MoveTo(pts[i]);
                // The i + k bound stops the last dash at the end of the array.
                for (int k = 1; k <= seg && i + k <= n; k++) p.LineTo(pts[i + k]);
                p.Stroke();
            }
        }

        /// <summary>A word written in the hand below it, a little uneven and oddly held, so it is
        /// not typeset text standing on somebody's strip.</summary>
        static void HandTilt(VisualElement word, Vector2 at) =>
            word.style.rotate = new StyleRotate(new Rotate(new Angle((Hand(at, 5) - 0.5f) * 6f, AngleUnit.Degree)));

        static void Ring(Painter2D p, Vector2 c, float r, Color colour, float width) => HandRing(p, c, r, colour, width);

        static void DashedRing(Painter2D p, Vector2 c, float r, Color colour, float width) => HandRing(p, c, r, colour, width, true);

        /// <summary>An X, with one stroke longer than the other and the whole thing tilted a
        /// touch off the square, which is the difference between a drawing of a cross and a cross.</summary>
        static void Cross(Painter2D p, Vector2 c, float r, Color colour, float width)
        {
            float wob = Hand(c, 3);
            float tilt = (wob - 0.5f) * 0.3f;
            // 0.785 is about π/4, so the two strokes sit near ±45°. They tilt by different
            // amounts, so the X is never square.
            Vector2 a = new Vector2(Mathf.Cos(0.785f + tilt), Mathf.Sin(0.785f + tilt)) * r * (1.05f + 0.15f * wob);
            Vector2 b = new Vector2(Mathf.Cos(-0.785f + tilt * 1.6f), Mathf.Sin(-0.785f + tilt * 1.6f)) * r * (0.95f + 0.1f * Hand(c, 6));
            HandLine(p, c - a, c + a, colour, width, 11);
            HandLine(p, c - b, c + b * 1.08f, colour, width, 12);
        }

        /// <summary>A line broken into dashes of uneven length, each drawn by hand.</summary>
        static void Dashed(Painter2D p, List<Vector2> way, Color colour, float width, float dash, float gap)
        {
            for (int i = 1; i < way.Count; i++)
            {
                Vector2 a = way[i - 1], b = way[i];
                float len = Vector2.Distance(a, b);
                // Waypoints that repeat, or nearly repeat, are skipped, since dividing by their
                // length would give no direction.
                if (len < 0.01f) continue;
                Vector2 along = (b - a) / len;
                int k = 0;
                for (float t = 0; t < len; t += dash + gap, k++)
                {
                    Vector2 from = a + along * t;
                    // Each dash is 80–120% of dash and is cut off at the end of the segment. The
                    // dash pattern starts over at every waypoint.
                    float d = dash * (0.8f + 0.4f * Hand(from, k));
                    HandLine(p, from, a + along * Mathf.Min(len, t + d), colour, width, k);
                }
            }
        }

        /// <summary>A head pointing along the way, two hand-drawn hairs that open and veer a little.</summary>
        static void Arrowhead(Painter2D p, Vector2 at, Vector2 way, Color colour)
        {
            // A near-zero direction cannot be normalised, so no head is drawn.
            if (way.sqrMagnitude < 0.0001f) return;
            Vector2 along = way.normalized, across = new Vector2(-along.y, along.x);
            Vector2 tip = at + along * 8f;
            float k = Hand(at, 2);
            HandLine(p, tip, tip - along * (11 + 2 * k) + across * (6 + k), colour, 2.2f, 21);
            // Both hairs use k but in opposite ways, so one is longer and wider than the other.
            HandLine(p, tip, tip - along * (11 + 2 * (1 - k)) - across * (7 - k), colour, 2.2f, 22);
        }

        /// <summary>The mark for a balloon on the map: an envelope drawn as a leaning oval, two short strokes
        /// at its top and a line down to the point it is moored at, in red.</summary>
        static void BalloonMark(Painter2D p, Vector2 c)
        {
            Vector2 mid = c + new Vector2(0, -9);            // the envelope rides above the mooring point
            float lean = (Hand(c, 1) - 0.5f) * 0.3f;          // the balloon hangs a little off upright
            Vector2 up = new Vector2(Mathf.Cos(lean), Mathf.Sin(lean)), across = new Vector2(up.y, -up.x);
            const int n = 24;
            var pts = new Vector2[n + 1];
            for (int i = 0; i <= n; i++)
            {
                float a = i / (float)n * Mathf.PI * 2;
                // The oval's long axis, 7.5, runs along up, and its short axis is 3.2. This
                // makes the leaning envelope.
                pts[i] = mid + up * (Mathf.Cos(a) * 7.5f) + across * (Mathf.Sin(a) * 3.2f);
            }
            p.strokeColor = MapRed;
            p.lineWidth = 1.9f;
            p.lineCap = LineCap.Round;
            p.lineJoin = LineJoin.Round;
            p.BeginPath();
            p.MoveTo(pts[0]);
            for (int i = 1; i <= n; i++) p.LineTo(pts[i]);
            p.Stroke();
            Vector2 top = mid - up * 7.5f;                 // two short strokes at the top of the envelope
            HandLine(p, top + across * 1.2f, top - up * 3.2f + across * 4f, MapRed, 1.6f, 33);
            HandLine(p, top - across * 1.2f, top - up * 3.2f - across * 4f, MapRed, 1.6f, 34);
            HandLine(p, mid - across * 3.2f, c + new Vector2(0.6f, 6), MapRed, 1.4f, 31);   // a taut mooring line
        }

        /// <summary>A gun's sights in the marking colour, for a gun on the target: a broken ring and a dot.</summary>
        static void GunMark(Painter2D p, Vector2 c)
        {
            HandRing(p, c, 4.2f, MapRed, 1.9f);
            p.fillColor = MapRed;
            p.BeginPath();
            p.Arc(c, 1.3f, new Angle(0), new Angle(360, AngleUnit.Degree), ArcDirection.Clockwise);
            p.ClosePath();
            p.Fill();
        }
        #endregion
    }
}
