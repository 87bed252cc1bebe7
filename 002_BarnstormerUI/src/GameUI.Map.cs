/*
 * A hold-to-show map overlay: a square sheet with the current scenery's picture, pencil marks
 * painted by a Painter2D callback, and handwritten labels for the sortie's places and the times of
 * fixes. Each press of the map key pins the aircraft's ground position as a fix stamped with a
 * 12-hour watch time. The fix it replaces becomes a kept cross, stored either in the career's list
 * or in a per-sheet session book, and trimmed to HolesKept per sheet. UpdateMap runs each frame to
 * fade the sheet, load its picture and rebuild the labels when the run changes. It then places the
 * fix label and asks for a repaint, so DrawMapMarks redraws the crosses, the track, the fix and
 * the mission shapes. The other methods use the elements BuildMap creates, and the boxes of placed
 * labels are kept so later labels can steer around them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Barnstormer.Flight;
using Barnstormer.Game;

namespace Barnstormer.UI
{
    public sealed partial class GameUI : MonoBehaviour
    {
        // The map sheet over a dimmed view, with the marks drawn on top of the
        // picture and the watch time of the fix written beside it.
        void BuildMap()
        {
            // A full-screen tint behind the sheet. Ignoring picking lets pointer events pass
            // through the overlay.
            _mapDim = new VisualElement { pickingMode = PickingMode.Ignore };
            _mapDim.style.position = Position.Absolute;
            _mapDim.style.left = 0;
            _mapDim.style.right = 0;
            _mapDim.style.top = 0;
            _mapDim.style.bottom = 0;
            _mapDim.style.backgroundColor = new StyleColor(new Color(0.04f, 0.03f, 0.02f, 0.35f));

            // The negative margins of half a side pull the square back so its centre sits on the
            // screen's mid-point. Contain keeps the picture's aspect inside it.
            _mapSheet = new VisualElement { pickingMode = PickingMode.Ignore };
            _mapSheet.style.position = Position.Absolute;
            _mapSheet.style.width = MapSide;
            _mapSheet.style.height = MapSide;
            _mapSheet.style.left = Length.Percent(50);
            _mapSheet.style.top = Length.Percent(50);
            _mapSheet.style.marginLeft = -MapSide / 2f;
            _mapSheet.style.marginTop = -MapSide / 2f;
            _mapSheet.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Contain);

            // This layer matches the sheet's size and origin, so the sheet-pixel points from OnMap
            // and OnSheet land where they are drawn. DrawMapMarks paints it on each repaint.
            _mapMarks = new VisualElement { pickingMode = PickingMode.Ignore };
            _mapMarks.style.position = Position.Absolute;
            _mapMarks.style.left = 0;
            _mapMarks.style.top = 0;
            _mapMarks.style.width = MapSide;
            _mapMarks.style.height = MapSide;
            _mapMarks.generateVisualContent += DrawMapMarks;
            _mapSheet.Add(_mapMarks);

            // The watch time of the fix, written beside it.
            _fixTime = new Label("") { pickingMode = PickingMode.Ignore };
            _fixTime.AddToClassList("bs-map-word");
            _fixTime.style.position = Position.Absolute;
            _fixTime.style.fontSize = 24;
            _fixTime.style.color = Graphite;
            WriteInHand(_fixTime);
            _fixTime.style.display = DisplayStyle.None;
            _mapSheet.Add(_fixTime);

            // Both start hidden and fully transparent. The marks layer and the fix label live
            // inside the sheet, so they fade and scale with it.
            foreach (VisualElement e in new VisualElement[] { _mapDim, _mapSheet })
            {
                e.style.display = DisplayStyle.None;
                e.style.opacity = 0f;
                _hud.Add(e);
            }
        }

        /// <summary>
        /// Every sheet's session book is emptied, not just the current one. Unlike ResetMap, a pin
        /// in hand is dropped without becoming a hole.
        /// </summary>
        void ForgetFixes()
        {
            // Clears the session's marks and the pin in hand; a career's marks
            // stay with the career.
            SessionHoles.Clear();
            _pinIn = false;
            _track.Clear();
            Show(_fixTime, false);
            foreach (Label w in _crossTimes) Show(w, false);
            // The null check lets this run before BuildMap has made the marks layer.
            _mapMarks?.MarkDirtyRepaint();
        }

        void ResetMap()
        {
            // A pin still in hand goes onto the sheet; then the map is put away
            // and its words cleared.
            if (_pinIn) Hole(_pinSheet, _pinAt, _fixTime.text);
            _pinIn = false; _mapHeld = false; _track.Clear();
            Show(_fixTime, false);
            foreach (Label w in _crossTimes) Show(w, false);
            _mapShown = 0f;
            Show(_mapDim, false);
            Show(_mapSheet, false);
            // With this null, any non-null run differs from it, so the next visible frame rebuilds
            // the words even for the same run.
            _mapWordsFor = null;
            foreach ((Label el, _, _) in _mapWords) el.RemoveFromHierarchy();
            _mapWords.Clear();
        }

        // Holding the map key raises the sheet (pinning a fresh fix the moment
        // it comes up) and fades it away again when let go.
        void UpdateMap(DuelSim sim, MissionRun run)
        {
            bool held = _flow.Controls.MapHeld;
            // Only the press edge pins the map; holding the key for many frames sets one fix.
            if (held && !_mapHeld) PinTheMap(sim);
            _mapHeld = held;
            bool still = GameSettings.Current.reducedMotion;
            // The fade moves at most Time.unscaledDeltaTime / MapFadeSeconds per frame. A full
            // fade therefore takes MapFadeSeconds of real time whatever the time scale, and
            // reduced motion jumps straight to the end.
            _mapShown = still
                ? (held ? 1f : 0f)
                : Mathf.MoveTowards(_mapShown, held ? 1f : 0f, Time.unscaledDeltaTime / MapFadeSeconds);
            // Once fully hidden, the display is switched off a single time and the frame skips
            // picture loading, word building and repainting.
            if (_mapShown <= 0f)
            {
                if (_mapSheet.style.display == DisplayStyle.Flex)
                {
                    Show(_mapDim, false);
                    Show(_mapSheet, false);
                }
                return;
            }
            // The picture and the words come before PlacePin, so the fix label avoids this run's
            // word boxes.
            LoadMapPicture();
            if (run != _mapWordsFor) MarkMapWords(run);
            Show(_mapDim, true);
            Show(_mapSheet, true);
            // The eased value drives both layers; for example, _mapShown 0.25 gives 0.15625
            // opacity.
            float shown = Mathf.SmoothStep(0f, 1f, _mapShown);
            _mapDim.style.opacity = shown;
            _mapSheet.style.opacity = shown;
            // The sheet grows from 94% to full size as it appears; at 0.15625 shown that is about
            // 0.949.
            float size = still ? 1f : Mathf.Lerp(0.94f, 1f, shown);
            _mapSheet.style.scale = new Scale(new Vector3(size, size, 1f));
            PlacePin(still);
            // The marks are drawn from live state, so they are repainted on every visible frame.
            _mapMarks.MarkDirtyRepaint();
        }

        // A new fix where the aircraft is now; the previous one goes onto the
        // sheet and, on the same sheet, into the track.
        void PinTheMap(DuelSim sim)
        {
            Aircraft me = sim.player;
            // The old pin becomes a hole on whatever sheet it was set on, but it joins the track
            // only when that sheet is the one in view now.
            if (_pinIn)
            {
                Hole(_pinSheet, _pinAt, _fixTime.text);
                if (_pinSheet == _flow.Scenery.summerId) _track.Add(_pinAt);
            }
            _pinSheet = _flow.Scenery.summerId;
            _pinAt = new Vector2(me.pos.x, me.pos.z);
            _pinIn = true;
            // This is the picture-relative position from MapSheet.OnPicture, before OnMap's
            // scaling by MapSide.
            MapAircraftMark = MapSheet.OnPicture(_flow.Scenery, _pinAt.x, _pinAt.y);
            _fixTime.text = WatchTime(sim);
            // The cross times are rewritten once, on the next PlacePin, after the new fix label
            // has its box.
            _writeTimes = true;
        }

        // The watch time of a fix, from the day's sun and the time flown.
        string WatchTime(DuelSim sim)
        {
            WeatherLook look = _flow.Look;
            // These defaults apply when no weather look is set.
            float sunStart = look != null ? look.sunStart : 10f;
            float sunEnd = look != null ? look.sunEnd : 8f;
            if (_flow.CareerSortie)
            {
                // The mission's sun values win only when at least one is positive; two zeros keep
                // the weather look's values.
                if (_flow.Mission.sunStart > 0f || _flow.Mission.sunEnd > 0f)
                {
                    sunStart = _flow.Mission.sunStart;
                    sunEnd = _flow.Mission.sunEnd;
                }
            }
            bool winter = _flow.Scenery.winter;
            float perHour = winter ? 8f : 10f;
            // In winter with sunStart 16 and sunEnd 24, the rising branch gives 8 + 16/8 = 10.0
            // hours. Adding 5400 seconds flown makes 11.5 hours, which is 690 minutes, written
            // "11.30 am".
            float startHour = sunEnd > sunStart
                ? (winter ? 8f : 5f) + sunStart / perHour
                : (winter ? 16.3f : 21.2f) - sunStart / perHour;
            // Negative sim time counts as zero, and Mathf.Repeat wraps past midnight into 0–24
            // hours before flooring to whole minutes.
            int minutes = Mathf.FloorToInt(Mathf.Repeat(startHour + Mathf.Max(0f, sim.time) / 3600f, 24f) * 60f);
            int hour = minutes / 60;
            int minute = minutes % 60;
            // Hours 0 and 12 both read 12, with am before noon and pm from hour 12 on.
            int clock = hour % 12 == 0 ? 12 : hour % 12;
            return string.Format("{0}.{1:00} {2}", clock, minute, hour < 12 ? "am" : "pm");
        }

        // A ground position on the sheet, kept inside the sheet's margin.
        Vector2 OnSheet(Vector2 ground, float margin)
        {
            Vector2 p = OnMap(ground.x, ground.y);
            // 85 pixels is the sheet's border on each side, widened by the caller's margin: 9.5
            // for the fix and 6 for crosses.
            float lo = 85f + margin, hi = MapSide - 85f - margin;
            return new Vector2(Mathf.Clamp(p.x, lo, hi), Mathf.Clamp(p.y, lo, hi));
        }

        /// <summary>
        /// Each visible frame, the fix label is set beside the ring and shown only while the pin
        /// belongs to the sheet in view.
        /// </summary>
        void PlacePin(bool still)
        {
            bool here = _pinIn && _pinSheet == _flow.Scenery.summerId;
            Show(_fixTime, here);
            if (!here) return;
            Vector2 p = OnSheet(_pinAt, 9.5f);
            // When the fix lies right of x 825, the two left boxes are tried first, so the label
            // does not run off the right edge.
            const float knee = 825f;
            float right = p.x + FixRing + 4f, left = p.x - FixRing - 82f;
            float above = p.y - FixRing - 24f, below = p.y + FixRing - 4f;
            Rect[] tries = p.x > knee
                ? new[] { new Rect(left, above, 80, 28), new Rect(left, below, 80, 28),
                          new Rect(right, above, 80, 28), new Rect(right, below, 80, 28) }
                : new[] { new Rect(right, above, 80, 28), new Rect(left, above, 80, 28),
                          new Rect(right, below, 80, 28), new Rect(left, below, 80, 28) };
            // If every box meets a word, the first try is used anyway. Only non-inked word boxes
            // are checked, so K.B. and A.A. labels can be overlapped.
            _fixRect = tries[0];
            foreach (Rect r in tries)
            {
                bool inked = false;
                foreach (Rect k in _mapWordBoxes) if (k.Overlaps(r)) { inked = true; break; }
                if (inked) continue;
                _fixRect = r;
                break;
            }
            _fixTime.style.left = _fixRect.x;
            _fixTime.style.top = _fixRect.y;
            HandTilt(_fixTime, p);
            // This runs after _fixRect is final, because WriteCrossTimes treats that box as taken.
            if (_writeTimes) { WriteCrossTimes(); _writeTimes = false; }
        }

        // Every time marked on this sheet, written beside its cross.
        void WriteCrossTimes()
        {
            // Holes are appended in order, so walking backwards gives the newest crosses first
            // claim on free space.
            List<MapHole> mine = HolesOn(_flow.Scenery.summerId);
            List<Rect> taken = new List<Rect>();
            taken.Add(_fixRect);
            taken.AddRange(_mapWordBoxes);

            const float handRun = 64f, handHeight = 21f, margin = 7f;
            float knee = MapSide - 85f;
            int n = 0;
            for (int i = mine.Count - 1; i >= 0; i--)
            {
                MapHole h = mine[i];
                // Holes with no recorded time get a cross but no label.
                if (string.IsNullOrEmpty(h.time)) continue;
                Vector2 p = OnSheet(new Vector2(h.x, h.z), 6f);
                // For a cross at (300, 400), the first box tried spans x 307–371 and y 379–400, up
                // and to the right. The second starts at x 229, up and to the left.
                Vector2[] corners = { new(+margin, -handHeight), new(-handRun - margin, -handHeight),
                                      new(+margin, +2f), new(-handRun - margin, +2f) };
                Rect box = default;
                bool placed = false;
                foreach (Vector2 c in corners)
                {
                    Rect r = new Rect(p.x + c.x, p.y + c.y, handRun, handHeight);
                    // Only the horizontal bounds are checked; the vertical position is already
                    // limited by OnSheet's clamp on the cross.
                    if (r.xMax > knee || r.xMin < 85f) continue;
                    bool clear = true;
                    foreach (Rect o in taken) if (o.Overlaps(r)) { clear = false; break; }
                    if (!clear) continue;
                    box = r; placed = true; break;
                }
                // A time that finds no clear corner is simply not written.
                if (!placed) continue;
                taken.Add(box);
                // Labels are pooled. One is created only when the count of placed times reaches
                // the pool size; otherwise an earlier label is reused.
                if (n == _crossTimes.Count)
                {
                    Label w = new Label("") { pickingMode = PickingMode.Ignore };
                    w.AddToClassList("bs-map-word");
                    w.style.position = Position.Absolute;
                    w.style.fontSize = 19;
                    w.style.color = new Color(Graphite.r, Graphite.g, Graphite.b, 0.72f);
                    WriteInHand(w);
                    _mapSheet.Add(w);
                    _crossTimes.Add(w);
                }
                Label el = _crossTimes[n++];
                el.text = h.time;
                el.style.left = box.x;
                el.style.top = box.y;
                HandTilt(el, p);
                Show(el, true);
            }
            // Pooled labels beyond this pass's count are hidden rather than removed.
            for (int i = n; i < _crossTimes.Count; i++) Show(_crossTimes[i], false);
        }

        // The times currently written beside crosses on the sheet.
        public List<string> MapCrossTimes
        {
            get
            {
                List<string> read = new List<string>();
                // Only Flex labels are read, so a pooled label left over from a longer earlier
                // pass is skipped unless it is set to Flex.
                foreach (Label w in _crossTimes)
                    if (w.style.display == DisplayStyle.Flex) read.Add(w.text);
                return read;
            }
        }

        // The current fix: a hand-drawn ring with a dot in it.
        static void FixMark(Painter2D p, Vector2 c)
        {
            // A ring of radius FixRing, then a 1.7-pixel dot set slightly off centre.
            HandRing(p, c, FixRing, Graphite, 1.6f, false);
            p.fillColor = Graphite;
            p.BeginPath();
            p.Arc(c + new Vector2(0.3f, -0.2f), 1.7f, new Angle(0), new Angle(360), ArcDirection.Clockwise);
            p.ClosePath();
            p.Fill();
        }

        // The marks kept for one sheet: in the career when a career sortie is
        // flown, otherwise in the session's own book.
        List<MapHole> HolesOn(string sheet)
        {
            List<MapHole> on = new List<MapHole>();
            // This is the same book rule Hole uses, so marks are read from where they were
            // written.
            List<MapHole> pick =
                _flow.CareerSortie && !_flow.CareerHeld
                    ? GameSettings.Current.career.mapHoles
                    : SessionHoles.TryGetValue(sheet, out var s) ? s : null;
            // The career list holds every sheet, so it is filtered. A new list is returned, so
            // callers can walk it while the books change.
            if (pick != null) foreach (MapHole h in pick) if (h.sheet == sheet) on.Add(h);
            return on;
        }

        // A fix kept on the sheet: into the career if a career sortie is
        // flown, otherwise into the session-only book.
        void Hole(string sheet, Vector2 at, string time)
        {
            // Fixes with no sheet name are not kept.
            if (string.IsNullOrEmpty(sheet)) return;
            List<MapHole> book;
            if (_flow.CareerSortie && !_flow.CareerHeld)
                book = GameSettings.Current.career.mapHoles;
            else if (!SessionHoles.TryGetValue(sheet, out book))
                SessionHoles[sheet] = book = new List<MapHole>();
            // A null time is stored as empty, and WriteCrossTimes then skips it.
            book.Add(new MapHole { sheet = sheet, x = at.x, z = at.y, time = time ?? "" });
            // The oldest holes on this sheet drop off — by count, not age.
            int mine = 0;
            // Matches are counted for this sheet only. While there are more than HolesKept, the
            // earliest matching entry is removed, and the index steps back after each removal.
            // Other sheets in a shared career list are untouched.
            foreach (MapHole h in book) if (h.sheet == sheet) mine++;
            for (int i = 0; mine > HolesKept && i < book.Count; i++)
                if (book[i].sheet == sheet) { book.RemoveAt(i); i--; mine--; }
        }

        // A pencilled cross: two hand-drawn strokes, skewed a little by where
        // it landed.
        static void CrossMark(Painter2D p, Vector2 c)
        {
            // u lies in [0, 1) and is fixed for this spot. The skew is within ±0.225 rad and the
            // half-length is 4.4–5.8 pixels.
            float u = Hand(c, 0);
            float skew = (u - 0.5f) * 0.45f;
            float half = 4.4f + 1.4f * u;
            for (int k = 0; k < 2; k++)
            {
                // The strokes sit near +45° and −45°; the second gets its own extra tilt of up to
                // ±0.15 rad.
                float ang = skew + (k == 0 ? 0.785f : -0.785f + (u - 0.5f) * 0.3f);
                Vector2 d = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * half;
                // The uneven 1.1 and 0.95 reaches and the separate seeds 50 and 51 keep the two
                // strokes from mirroring each other.
                HandLine(p, c - d, c + d * (k == 0 ? 1.1f : 0.95f), Graphite, 1.5f, 50 + k);
            }
        }

        // The sheet's picture, loaded once per scenery.
        void LoadMapPicture()
        {
            string path = MapSheet.Picture(_flow.Scenery);
            // The picture reloads only when the scenery's path changes, and the previous texture
            // is unloaded before the new one is loaded.
            if (path == _mapLoaded) return;
            if (_mapPicture != null) Resources.UnloadAsset(_mapPicture);
            _mapPicture = Resources.Load<Texture2D>(path);
            _mapLoaded = path;
            // A path that loads nothing leaves the sheet with no background image.
            _mapSheet.style.backgroundImage = _mapPicture != null
                ? new StyleBackground(_mapPicture)
                : new StyleBackground(StyleKeyword.None);
        }

        // A point on the map, in the sheet's pixels.
        Vector2 OnMap(float x, float z) => MapSheet.OnPicture(_flow.Scenery, x, z) * MapSide;

        /// <summary>
        /// The same conversion for a Vec3, taking x and z as the ground plane.
        /// </summary>
        Vector2 OnMap(Vec3 v) => OnMap(v.x, v.z);

        /// <summary>
        /// A world distance times this gives sheet pixels, with 830 of them spanning the extent's
        /// full width. It is used to size radius rings.
        /// </summary>
        float MapScale => 830f / MapSheet.Extent(_flow.Scenery).width;

        // The map square a point lies in, as its words name it.
        string MapSquare(Vec3 at) => MapSheet.SquareOf(_flow.Scenery, at.x, at.z);

        // How wide a word written on the sheet comes out, in the sheet's pixels: each letter at
        // 0.6 of the font size, as PlaceWord reckons it. No face is measured, so the style does
        // not change it.
        static float MapTextWidth(string text, float size, FontStyle style) => text.Length * size * 0.6f;

        // The sortie's words on the sheet, once per run: home, the objective,
        // balloons and the marked guns.
        void MarkMapWords(MissionRun run)
        {
            // Old labels come off the sheet and both lists are cleared, so nothing from a previous
            // run survives.
            foreach ((Label el, _, _) in _mapWords) el.RemoveFromHierarchy();
            _mapWords.Clear();
            _mapWordBoxes.Clear();
            _mapWordsFor = run;
            // With no run, the sheet keeps no words and no boxes.
            if (run == null) return;
            var spec = run.spec;
            List<Rect> taken = new List<Rect>();
            // Guns from index unmarkedGunsFrom onward are left unmarked. For example, 3 of 5 gives
            // three marked guns, 7 of 5 gives five, and a negative value marks them all.
            int gunsLive = spec.unmarkedGunsFrom >= 0
                ? Mathf.Min(spec.unmarkedGunsFrom, spec.guns.Count)
                : spec.guns.Count;
            // The balloon and gun symbols are seeded as taken, so the place words steer around
            // them.
            foreach (Vec3 b in spec.balloons) { var p = OnMap(b); taken.Add(new Rect(p.x - 11, p.y - 15, 22, 23)); }
            for (int i = 0; i < gunsLive; i++) { var p = OnMap(spec.guns[i]); taken.Add(new Rect(p.x - 6, p.y - 6, 12, 12)); }
            List<(Vector2, float)> rings = new List<(Vector2, float)> { (OnMap(spec.home.centre), 34f) };
            Vec3 flyAt = spec.target != null ? spec.target.pos : spec.objective;
            switch (spec.kind)
            {
                case MissionKind.Dogfight: rings.Add((OnMap(spec.objective), spec.meetRadius * MapScale)); break;
                case MissionKind.Reconnaissance: rings.Add((OnMap(flyAt), Mathf.Max(14f, spec.reconRadius * MapScale))); break;
                case MissionKind.Bombing: rings.Add((OnMap(flyAt), 16f)); break;
                case MissionKind.Escort:
                    if (spec.route.Count > 0) rings.Add((OnMap(spec.route[0]), Mathf.Max(14f, spec.joinRadius * MapScale))); break;
                case MissionKind.Intercept:
                    if (spec.target != null) rings.Add((OnMap(spec.target.pos), 16f)); break;
            }
            // Home is written first, so it claims its space before the mission words.
            MapWord("Home", spec.home.centre, 38f, MapBlue, 0, 34f);
            Vec3 where = spec.target != null ? spec.target.pos : spec.objective;
            switch (spec.kind)
            {
                case MissionKind.Dogfight: MapWord("O.P.  " + MapSquare(spec.objective), spec.objective, spec.meetRadius * MapScale + 6f, MapRed, 0, 0); break;
                case MissionKind.Reconnaissance: MapWord("Photographs, " + MapSquare(where), where, Mathf.Max(14f, spec.reconRadius * MapScale) + 7f, MapRed, 0, 0); break;
                case MissionKind.Bombing: MapWord("Target, " + MapSquare(where), where, 23f, MapRed, 0, 0); break;
                case MissionKind.Escort:
                    if (spec.route.Count > 0) MapWord("R.V.  " + MapSquare(spec.route[0]), spec.route[0], Mathf.Max(14f, spec.joinRadius * MapScale) + 7f, MapRed, 0, 0);
                    // The objective is written only when bombAt indexes a real route point.
                    if (spec.bombAt >= 0 && spec.bombAt < spec.route.Count) MapWord("Objective, " + MapSquare(spec.route[spec.bombAt]), spec.route[spec.bombAt], 16f, MapRed, 0, 0);
                    break;
                case MissionKind.Intercept: if (spec.route.Count > 0) MapWord("Hostile raid", spec.route[0], 16f, MapRed, 0, 0); break;
            }
            // Inked words skip collision checks and record no box, so they never push others
            // aside.
            foreach (Vec3 b in spec.balloons) MapWord("K.B.", b, 13f, MapRed, 21f, 9f, inked: true);
            for (int i = 0; i < gunsLive; i++) MapWord("A.A.", spec.guns[i], 8f, MapRed, 20f, 0, inked: true);

            // Places one label beside a point, clear of its ring. It shares the enclosing method's
            // taken list, so each word sees the words placed before it.
            void MapWord(string text, Vec3 at, float ring, Color c, float tilt, float hand, bool inked = false)
            {
                Vector2 ground = OnMap(at);
                Label el = new Label(text) { pickingMode = PickingMode.Ignore };
                el.AddToClassList("bs-map-word");
                el.style.position = Position.Absolute;
                el.style.fontSize = 21;
                if (inked) el.style.color = new Color(c.r, c.g, c.b, 0.72f);
                WriteInHand(el);
                // The width is estimated, not measured: "Home" gives 4 × 21 × 0.6 + 4 = 54.4.
                float w = MapTextWidth(text, 21f, FontStyle.Normal) + 4f;
                const float lift = 0.42f, drop = 0.08f;
                // sy is the negated sine because screen y runs downward.
                float sx = Mathf.Cos(tilt * Mathf.Deg2Rad), sy = -Mathf.Sin(tilt * Mathf.Deg2Rad);
                // At tilt 0 the offset is (−ring − 0.3w, −0.42 × ring). For Home with ring 34 that
                // is about (−50.32, −14.28), up and to the left of the point.
                Vector2 d = new Vector2(sx * (-ring - w * 0.30f) + sy * (-ring * lift), sy * (-ring - w * 0.30f) + sx * (-ring * lift));
                Rect box = new Rect(ground.x + d.x, ground.y + d.y - 26f, w + 8f, 28f);
                if (!inked)
                {
                    // Up to four nudges, each 24 pixels along the tilt and 11 across it. At tilt 0
                    // each nudge moves the box (24, −11), right and up.
                    for (int t = 0; t < 4; t++)
                    {
                        bool clear = true;
                        foreach (Rect o in taken) if (o.Overlaps(box)) { clear = false; break; }
                        if (clear) break;
                        d += new Vector2(sx, sy) * 24f + new Vector2(sy * 11f, -sx * 11f);
                        box = new Rect(ground.x + d.x, ground.y + d.y - 26f, w + 8f, 28f);
                    }
                    // A box still overlapping after the nudges is shifted 10 pixels right once and
                    // kept regardless.
                    foreach (Rect o in taken) if (o.Overlaps(box)) { box.x += 10f; break; }
                    taken.Add(box);
                    // These boxes are what the fix label and cross times later avoid.
                    _mapWordBoxes.Add(box);
                }
                HandTilt(el, ground);
                const float h = 26f;   // the word's height: its box above, less the pad
                const float cushion = 6f;
                float m = cushion + hand * (h * sy + w * 0.125f);
                // At tilt 0 this reduces to left = box.x + (w + 0.5)/2 and top = box.y − (m −
                // 0.08)/2, where m = 6 + hand × w/8.
                el.style.left = ground.x + d.x + (sx * (w + lift) + sy * drop + sx * drop + sy * m) * 0.5f;
                el.style.top = ground.y + d.y - h - (sy * (w + lift) - sx * drop + sx * m - sy * drop) * 0.5f;

                _mapSheet.Add(el);
                _mapWords.Add((el, ground, d));
            }
        }

        /// <summary>
        /// Runs whenever the marks layer repaints. It draws straight from the pin, the track, the
        /// books and the sim, and keeps no state of its own.
        /// </summary>
        void DrawMapMarks(MeshGenerationContext ctx)
        {
            var sim = _flow != null ? _flow.Sim : null;
            // Nothing is drawn without a sim or while the sheet is fully faded.
            if (sim == null || _mapShown <= 0f) return;
            var p = ctx.painter2D;
            p.lineCap = LineCap.Round;
            p.lineJoin = LineJoin.Round;

            // Holes on this sheet, then the pin in hand.
            foreach (MapHole h in HolesOn(_flow.Scenery.summerId))
                CrossMark(p, OnSheet(new Vector2(h.x, h.z), 6f));
            // The crosses are drawn first, so the track and fix ring lie on top of them.
            if (_pinIn && _pinSheet == _flow.Scenery.summerId)
            {
                // The track through the earlier fixes, ending at this one.
                if (_track.Count > 0)
                {
                    // Each track point is joined to the next and the last one to the current pin.
                    // The seeds 60 + i give every segment its own wobble.
                    Color trail = new Color(Graphite.r, Graphite.g, Graphite.b, 0.45f);
                    for (int i = 0; i < _track.Count; i++)
                        HandLine(p, OnSheet(_track[i], 6f), i + 1 < _track.Count
                            ? OnSheet(_track[i + 1], 6f) : OnSheet(_pinAt, 9.5f), trail, 1f, 60 + i);
                }
                FixMark(p, OnSheet(_pinAt, 9.5f));
            }

            // Mission shapes appear only on career sorties.
            MissionRun run = _flow.CareerSortie ? sim.mission : null;
            MissionSpec spec = run?.spec;
            if (spec == null) return;

            // The home ring thickens from 2.6 to 4.5 once the objective is complete.
            Ring(p, OnMap(spec.home.centre), 34f, MapBlue, run.objectiveComplete ? 4.5f : 2.6f);

            // Balloons and the marked A.A. guns.
            foreach (Vec3 b in spec.balloons) BalloonMark(p, OnMap(b));
            // This is the same cutoff MarkMapWords uses, so the gun marks and their A.A. words
            // agree.
            int gunsLive = spec.unmarkedGunsFrom >= 0
                ? Mathf.Min(spec.unmarkedGunsFrom, spec.guns.Count)
                : spec.guns.Count;
            for (int i = 0; i < gunsLive; i++) GunMark(p, OnMap(spec.guns[i]));

            // The raid's route: dashed, with arrowheads.
            if (spec.route.Count > 1)
            {
                // A route needs at least two points. Each leg gets an arrowhead 55% of the way
                // along, pointing along the leg.
                List<Vector2> raid = new List<Vector2>();
                foreach (Vec3 w in spec.route) raid.Add(OnMap(w));
                Dashed(p, raid, MapRed, 2.6f, 12f, 8f);
                for (int i = 1; i < raid.Count; i++)
                    Arrowhead(p, Vector2.Lerp(raid[i - 1], raid[i], 0.55f), raid[i] - raid[i - 1], MapRed);
            }

            // Objective marks fade to 0.45 alpha once the objective is complete.
            float dim = run.objectiveComplete ? 0.45f : 1f;
            Color c = new Color(MapRed.r, MapRed.g, MapRed.b, dim);
            switch (spec.kind)
            {
                case MissionKind.Dogfight:
                {
                    Cross(p, OnMap(spec.objective), 12f, c, 3f);
                    DashedRing(p, OnMap(spec.objective), spec.meetRadius * MapScale, c, 2.2f);
                    break;
                }
                case MissionKind.Reconnaissance:
                case MissionKind.Bombing:
                {
                      // The target's live position is used when there is one, otherwise the fixed
                      // objective point.
                      Vec3 hostile = spec.target != null ? spec.target.pos : spec.objective;
                      Cross(p, OnMap(hostile), 10f, c, 3f);
                      Ring(p, OnMap(hostile), spec.kind == MissionKind.Reconnaissance
                          ? Mathf.Max(14f, spec.reconRadius * MapScale) : 16f, c, 3f);
                      break;
                }
                case MissionKind.Escort:
                {
                    if (spec.route.Count > 0)
                        Ring(p, OnMap(spec.route[0]), Mathf.Max(14f, spec.joinRadius * MapScale), c, 2.6f);
                    if (spec.bombAt >= 0 && spec.bombAt < spec.route.Count)
                        Cross(p, OnMap(spec.route[spec.bombAt]), 10f, c, 3f);
                    break;
                }
                case MissionKind.Intercept:
                {
                    if (spec.target != null) Ring(p, OnMap(spec.target.pos), 16f, c, 3f);
                    break;
                }
            }
        }

        // The handwriting face for the map's words, else the title face.
        Font _mapHand;
        void WriteInHand(Label word)
        {
            // The face is loaded once and cached. If loading gives null, the load is tried again
            // on each later call.
            if (_mapHand == null) _mapHand = Resources.Load<Font>("Fonts/LaBelleAurore");
            // It falls back to the title face; with neither available, the label keeps its current
            // font.
            Font f = _mapHand != null ? _mapHand : titleFont;
            if (f != null) word.style.unityFontDefinition = new StyleFontDefinition(f);
            word.style.letterSpacing = 0f;
        }

        // A fixed wobble per mark, so each mark looks hand-drawn but the same
        // mark always wobbles the same way.
        static float Hand(Vector2 c, int k) =>
            Mathf.Abs(Mathf.Sin(c.x * 12.9898f + c.y * 78.233f + k * 37.719f) * 43758.547f) % 1f;

        // A hand-drawn line: two passes a hair apart, the way a held point goes
        // over itself.
        static void HandLine(Painter2D p, Vector2 a, Vector2 b, Color colour, float width, int seed)
        {
            float total = Vector2.Distance(a, b);
            // Lines shorter than half a pixel are skipped, which also avoids dividing by a
            // near-zero length.
            if (total < 0.5f) return;
            Vector2 dir = (b - a) / total;
            Vector2 across = new Vector2(-dir.y, dir.x);
            // A point roughly every 6 pixels, at least 2 segments; a 60-pixel line gets 10.
            int segs = Mathf.Max(2, Mathf.CeilToInt(total / 6f));
            // The bow is at most ±1.75 pixels and peaks mid-line through 4t(1−t). A 60-pixel line
            // bows up to ±1.5.
            float sag = (Hand(a, seed) - 0.5f) * Mathf.Min(3.5f, 0.05f * total);
            p.strokeColor = colour;
            p.lineCap = LineCap.Round;
            p.lineJoin = LineJoin.Round;
            for (int pass = 0; pass < 2; pass++)
            {
                // The second pass covers only the middle 20–80%, 1.25 times wider, so the middle
                // reads darker than the ends.
                float from = pass == 0 ? 0f : 0.2f, to = pass == 0 ? 1f : 0.8f;
                p.lineWidth = pass == 0 ? width : width * 1.25f;
                p.BeginPath();
                for (int s = 0; s <= segs; s++)
                {
                    float t = Mathf.Lerp(from, to, (float)s / segs);
                    // Each point's jitter of up to ±0.4 pixel comes from its own position, so
                    // repaints redraw the same line.
                    float jitter = (Hand(a + dir * (t * total), seed + 7) - 0.5f) * 0.8f;
                    Vector2 v = a + dir * (t * total) + across * (sag * 4f * t * (1f - t) + jitter);
                    if (s == 0) p.MoveTo(v);
                    else p.LineTo(v);
                }
                p.Stroke();
            }
        }
    }
}
