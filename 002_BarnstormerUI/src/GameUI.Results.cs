/*
 * Builds the text of the result screens after a duel, a career sortie, a whole run or a finished
 * career, and places hand-lettered words on the map sheet so they avoid ring outlines and each
 * other. It also switches which screens are visible when the flow changes state or pauses, and
 * drives the per-frame work. The flow object `_flow` is the single source for outcomes, stats and
 * mission data; each Fill method only reads it and writes into the shared result labels. OnState
 * picks the Fill method, and each Fill method may hand over to the career variant when
 * `_flow.CareerSortie` is set. The fields declared here hold per-instance marker, map and HUD
 * state used by the rest of the class.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Barnstormer.Flight;
using Barnstormer.Game;
using UnityEngine;
using UnityEngine.UIElements;

namespace Barnstormer.UI
{
    public sealed partial class GameUI : MonoBehaviour
    {
        private readonly Label[] _markers = new Label[EnemyMarkers];
        private readonly Label[] _friendMarkers = new Label[FriendMarkers];
        private float _heroFade = -1f, _instrumentsOut = -1f;

        private string _timerWord = "LAST LIGHT";
        private readonly Dictionary<string, Label> _warningLabels = new Dictionary<string, Label>();
        private int _lastRounds = -1, _lastTimer = -1;
        private float _cockpitBottom = 30f;
        private Vector2 _cockpitSize = CockpitSizeOf(WindowShape.Rectangle);
        private int _cockpitShapeShown = -1;

        /// <summary>
        /// One entry per placed map word: its label, the world point it names, and the offset from
        /// that point's map position to the box's top-left corner, as recorded by PlaceWord.
        /// </summary>
        private readonly List<ValueTuple<Label, Vector3, Vector2>> _mapWords = new List<ValueTuple<Label, Vector3, Vector2>>();
        private readonly List<Vector2> _track = new List<Vector2>();
        private readonly List<Label> _crossTimes = new List<Label>();

        /// <summary>
        /// Every box PlaceWord has accepted, kept alongside the layout's own list of taken boxes.
        /// </summary>
        private readonly List<UnityEngine.Rect> _mapWordBoxes = new List<UnityEngine.Rect>();

        private readonly List<string> _controlRows = new List<string>();

        private readonly Label[] _markerInfos = new Label[EnemyMarkers];
        private readonly Label[] _friendInfos = new Label[FriendMarkers];

        private int _quietFocusFrame = -10;
        private readonly List<Label> _prerelease = new List<Label>();
        private static readonly Color MapRed = new Color(0.62f, 0.09f, 0.06f);
        private static readonly Color MapBlue = new Color(0.14f, 0.26f, 0.55f);
        private static readonly Color Graphite = new Color(0.19f, 0.17f, 0.16f, 0.88f);
        /// <summary>
        /// Static, so one dictionary keyed by string is shared by every instance for as long as the
        /// type is loaded.
        /// </summary>
        private static readonly Dictionary<string, List<MapHole>> SessionHoles = new Dictionary<string, List<MapHole>>();
        private static readonly string[] TabNames = { "Keyboard", "Game Controller", "Joystick" };
        private static readonly string[] Numerals = { "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X" };
        private static readonly Color Ink = new Color(0.2f, 0.15f, 0.11f);

        /// <summary>
        /// Tests whether any ring's outline passes through the rectangle, with a 3-unit margin
        /// either side. For each ring it finds the nearest and farthest points of the rectangle
        /// from the centre, and the outline cuts the box when near is under rad+3 and far is over
        /// rad-3. For example, with a ring of radius 50 at (0,0) and a box spanning x 40..60, y
        /// -5..5: near is 40 and far is about 60.2, so the box is hit. A box spanning x 10..20 has
        /// far about 20.6, below 47, so it lies wholly inside the ring and is not hit.
        /// </summary>
        private bool CrossesRing(Rect r, ref MapLayout layout)
        {
            foreach (var ring in layout.rings)
            {
                var c = ring.Item1; float rad = ring.Item2;
                // The middle 0 makes dx zero when the centre lies within the box's x span;
                // otherwise it is the gap to the nearer side.
                float dx = Mathf.Max(new[] { r.xMin - c.x, 0f, c.x - r.xMax });
                float dy = Mathf.Max(new[] { r.yMin - c.y, 0f, c.y - r.yMax });
                float near = Mathf.Sqrt(dx * dx + dy * dy);
                // The farther edge on each axis gives the corner farthest from the centre.
                float fxn = Mathf.Max(Mathf.Abs(r.xMin - c.x), Mathf.Abs(r.xMax - c.x));
                float fyn = Mathf.Max(Mathf.Abs(r.yMin - c.y), Mathf.Abs(r.yMax - c.y));
                float far = Mathf.Sqrt(fxn * fxn + fyn * fyn);
                if (near < rad + 3f && far > rad - 3f) return true;
            }
            return false;
        }

        /// <summary>
        /// Places one word next to a map point, trying a fixed list of spots and claiming the first
        /// clear one in layout.taken, so later words steer around it.
        /// </summary>
        private void PlaceWord(string text, Vec3 at, float clear, Color colour,
            [Optional, DefaultParameterValue(0f)] float size, [Optional, DefaultParameterValue(0f)] float rise,
            [Optional, DefaultParameterValue(false)] bool besideItsSign, ref MapLayout layout)
        {
            // A size of zero or less falls back to 31.
            float fs = size > 0f ? size : 31f;
            var p = OnMap(at);
            // The box is estimated from the character count rather than measured. For example, a
            // five-letter word at 31 gets 5*31*0.6+4 = 97 wide and 41.85 high.
            var size2 = new Vector2(text.Length * fs * 0.6f + 4f, fs * 1.35f);
            var candidates = new List<Vector2>();
            // Eight directions: right, left, above, below, then the four diagonals. The direction
            // is the outer loop, so every distance in one direction is tried before the next
            // direction. Diagonal spots use 0.7 of the distance on each axis.
            for (int ring = 0; ring < 8; ring++)
                for (int step = 0; step < (besideItsSign ? 3 : 2); step++)
                {
                    // Each further step moves out by one box height beyond `clear`. A word beside
                    // its own sign gets three steps instead of two.
                    float x = clear + step * size2.y, diag = x * 0.7f;
                    candidates.Add(
                        ring == 0 ? new Vector2(p.x + x, p.y - size2.y * 0.5f - rise) :
                        ring == 1 ? new Vector2(p.x - x - size2.x, p.y - size2.y * 0.5f - rise) :
                        ring == 2 ? new Vector2(p.x - size2.x * 0.3f, p.y - x - size2.y) :
                        ring == 3 ? new Vector2(p.x - size2.x * 0.3f, p.y + x) :
                        ring == 4 ? new Vector2(p.x + diag, p.y - diag - size2.y) :
                        ring == 5 ? new Vector2(p.x - diag - size2.x, p.y - diag - size2.y) :
                        ring == 6 ? new Vector2(p.x + diag, p.y + diag) :
                                    new Vector2(p.x - diag - size2.x, p.y + diag));
                }
            // This starts at the first candidate, so `box` always holds a valid spot even if no
            // pass accepts one.
            var box = new Rect(candidates[0], size2);
            bool placed = false;
            // Pass 0 rejects spots that cross a ring outline or overlap a taken box. Pass 1 drops
            // the ring test and checks overlaps only. Words beside their own sign skip the ring
            // test in both passes.
            for (int pass = 0; pass < 2 && !placed; pass++)
                foreach (var c in candidates)
                {
                    var r = new Rect(c, size2);
                    bool hit = pass == 0 && !besideItsSign && CrossesRing(r, ref layout);
                    foreach (var t in layout.taken)
                        if (hit || t.Overlaps(r)) { hit = true; break; }
                    if (!hit) { box = r; placed = true; break; }
                }
            // A word beside its own sign is left off rather than laid over the others
            // when none of its places is clear.
            if (!placed && besideItsSign) return;
            // With no clear spot left, the candidate with the smallest total overlap area against
            // the taken boxes wins. Because the comparison is strict, the earliest candidate wins
            // a tie.
            if (!placed)
            {
                float least = float.MaxValue;
                foreach (var c in candidates)
                {
                    var r = new Rect(c, size2);
                    float inside = 0f;
                    foreach (var t in layout.taken)
                    {
                        float ox = Mathf.Min(r.xMax, t.xMax) - Mathf.Max(r.xMin, t.xMin);
                        float oy = Mathf.Min(r.yMax, t.yMax) - Mathf.Max(r.yMin, t.yMin);
                        if (ox > 0f && oy > 0f) inside += ox * oy;
                    }
                    if (inside < least) { least = inside; box = r; }
                }
            }
            // The chosen box is recorded before the label is built, so even the fallback spot
            // blocks later words.
            layout.taken.Add(box);
            _mapWordBoxes.Add(box);
            var l = new Label(text) { pickingMode = PickingMode.Ignore };
            l.AddToClassList("bs-map-word");
            l.style.color = colour;
            l.style.fontSize = fs;
            WriteInHand(l);
            l.style.position = Position.Absolute;
            // The glyph sits high in its line box, so the block is lifted one step
            // more than its band so the drawn letters, not the box, rest on it.
            l.style.left = box.x;
            // The top is lifted by 0.12 of the font size, so the 31 default rises by about 3.7.
            l.style.top = box.y - fs * 0.12f;
            HandTilt(l, p);
            _mapMarks.Add(l);
            _mapWords.Add(new ValueTuple<Label, Vector3, Vector2>(l, new Vector3(at.x, at.y, at.z), box.position - p));
        }

        /// <summary>
        /// Names the map square under the point from its x and z only; height plays no part.
        /// </summary>
        private string SquareNameOf(Vec3 v, ref MapLayout layout)
        {
            return MapSheet.SquareOf(_flow.Scenery, v.x, v.z);
        }

        /// <summary>
        /// Fills the result screen for a career sortie. The checks run in a fixed order: won,
        /// career ended, came down and survived, and any other loss. Each branch sets every label
        /// it uses and returns, so text left from an earlier screen does not show through.
        /// </summary>
        private void FillSortieResult()
        {
            var d = _flow.LastDuelStats;
            var mission = _flow.Mission;
            _resHeading.RemoveFromClassList("bs-heading-alert");
            Show(_resMedal, false);
            var stats = $"Time {FormatTime(d.time)} · Rounds {d.roundsFired} · Hits {d.HitPercent:0}%";
            Show(_resSecondary, true);
            var run = _flow.Run;

            if (_flow.LastOutcome == DuelOutcome.PlayerWon)
            {
                // With no run data, both flags count as false and the heading reads "DOWN SAFELY".
                bool downInAField = run != null && run.downElsewhere;
                bool wreckedIt = run != null && run.machineWrecked;
                _resHeading.text = downInAField ? "DOWN IN A FIELD" : wreckedIt ? "CRASH-LANDED" : "DOWN SAFELY";
                _resLine.text = mission.done
                    + (downInAField ? (wreckedIt ? "\nThe machine is a write-off in a field on our side of the lines, and you walked away from her." : "\nThe machine is in a field on our side of the lines; a tender has gone out for her.") : (wreckedIt ? "\nThe machine is a write-off, and you walked away from her." : ""));
                // The narration key pads the mission number to two digits, so mission 7 gives
                // "done_07".
                AudioDirector.Instance?.ReadNarration($"done_{mission.number:00}");
                // Victories are listed only when this sortie scored any, but the number shown is
                // the running total.
                _resStats.text = stats + (_flow.LastVictories > 0 ? $" · Victories {_flow.Victories}" : "");
                // The dawn raid (an interception) speaks of the pilot's own flight. Other missions
                // count the lost aircraft as bombers.
                if (mission.kind == MissionKind.Intercept)
                    _resExtra.text = _flow.LastBombersLost > 0
                        ? (_flow.LastBombersLost == 1 ? "One of your flight did not come back." : $"{_flow.LastBombersLost} of your flight did not come back.") : "";
                else
                    _resExtra.text = _flow.LastBombersLost > 0
                        ? $"{_flow.LastBombersLost} bomber{(_flow.LastBombersLost == 1 ? "" : "s")} lost." : "";
                // An empty twist text leaves the extra line unchanged. Otherwise it goes on a new
                // line below any losses text, or stands alone.
                string twist = Career.TwistAfterwards(_flow.LastTwist);
                if (twist.Length > 0) _resExtra.text = _resExtra.text.Length > 0 ? _resExtra.text + "\n" + twist : twist;
                _resPrimary.text = "Read the letter";
                return;
            }

            _resHeading.AddToClassList("bs-heading-alert");
            // A non-empty CareerEndedBy ends the campaign, so only the title is offered and the
            // secondary button is hidden.
            if (_flow.CareerEndedBy.Length > 0)
            {
                bool captured = _flow.CareerEndedBy == "captured";
                _resHeading.text = captured ? "PRISONER OF WAR" : "KILLED IN ACTION";
                _resLine.text = captured
                    ? "Taken where you came down, on their side of the lines. You will sit out the war in a camp at Holzminden."
                    : $"{HowHeDied(_flow.LastPlayerCause)}, on Mission {mission.number}.";
                _resStats.text = stats;
                _resExtra.text = "Edward Ashcombe, No. 86 Squadron. The campaign is over.";
                _resPrimary.text = "Title";
                Show(_resSecondary, false);
                return;
            }

            // These three reasons mean the pilot survived without finishing the mission, so it
            // must be flown again.
            if (_flow.LastFailReason == "forced" || _flow.LastFailReason == "wrecked" || _flow.LastFailReason == "captured")
            {
                _resHeading.text = _flow.LastFailReason == "forced" ? "FORCED LANDING" : _flow.LastFailReason == "wrecked" ? "CRASH-LANDED" : "DOWN BEHIND THEIR LINES";
                _resLine.text = (_flow.LastFailReason == "forced" ? "Down in a field on our side of the lines, and you walked back. "
                    : _flow.LastFailReason == "wrecked" ? "You walked away from her. "
                    : "You came back through the wire on the third night. ")
                    + $"Mission {mission.number} still stands.";
                _resStats.text = stats;
                _resExtra.text = "";
                _resPrimary.text = "Fly again";
                return;
            }

            // Failing the objective takes priority over how the pilot's machine was lost. Causes
            // with no case of their own, Burned included, fall to "SHOT DOWN".
            if (_flow.LastFailReason == "bombers")
                _resHeading.text = "THE BOMBERS ARE LOST";
            else if (_flow.LastFailReason == "target")
                _resHeading.text = "THE AERODROME IS BOMBED";
            else
            switch (_flow.LastPlayerCause)
            {
                case DestroyCause.Crashed: _resHeading.text = "CRASHED"; break;
                case DestroyCause.BrokeUp: _resHeading.text = "BROKE UP IN THE DIVE"; break;
                case DestroyCause.Storm: _resHeading.text = "TORN APART IN THE STORM"; break;
                case DestroyCause.Flak: _resHeading.text = "BROUGHT DOWN BY ARCHIE"; break;
                case DestroyCause.Collided: _resHeading.text = "COLLIDED IN THE AIR"; break;
                default: _resHeading.text = "SHOT DOWN"; break;
            }
            _resLine.text = $"Mission {mission.number} still stands. Another machine is waiting on the field.";
            _resStats.text = stats;
            _resExtra.text = "";
            _resPrimary.text = "Fly again";
        }

        /// <summary>
        /// Gives the closing line for a pilot killed in a career. Unlike the heading switch above,
        /// it has its own text for Burned.
        /// </summary>
        private static string HowHeDied(DestroyCause cause)
        {
            switch (cause)
            {
                case DestroyCause.Crashed: return "Killed when your machine went into the ground";
                case DestroyCause.BrokeUp: return "Killed when your machine broke up in the dive";
                case DestroyCause.Burned: return "Killed when your machine went down in flames";
                case DestroyCause.Flak: return "Brought down by Archie";
                case DestroyCause.Storm: return "Killed when the storm tore your machine apart";
                case DestroyCause.Collided: return "Killed in a collision in the air";
                default: return "Shot down";
            }
        }

        /// <summary>
        /// Fills the screen shown at the end of a completed career. The medal picture is chosen by
        /// the exact decoration string, and any other value falls back to decorationMid. The
        /// picture is shown only if that texture is set.
        /// </summary>
        private void FillCareerResult()
        {
            _resHeading.RemoveFromClassList("bs-heading-alert");
            _resHeading.text = "HOME";
            _resLine.text = _flow.Decoration;
            _resMedal.image = _flow.Decoration == "Distinguished Flying Cross" ? decorationDfc
                : _flow.Decoration == "Military Cross" ? decorationMc : decorationMid;
            Show(_resMedal, _resMedal.image != null);
            _resStats.text = $"Thirteen missions · Victories {_flow.Victories} · Airframes lost {_flow.AirframesLost}";
            _resExtra.text = "Captain Edward Ashcombe, No. 86 Squadron. Married at Wimborne, 15th June 1918.";
            _resPrimary.text = "Title";
            Show(_resSecondary, false);
        }

        /// <summary>
        /// Fills the result screen for a stand-alone duel; career sorties hand over to
        /// FillSortieResult at once.
        /// </summary>
        private void FillDuelResult()
        {
            if (_flow.CareerSortie) { FillSortieResult(); return; }

            var d = _flow.LastDuelStats;
            _resHeading.RemoveFromClassList("bs-heading-alert");
            Show(_resMedal, false);
            var stats = $"Time {FormatTime(d.time)} · Rounds {d.roundsFired} · Hits {d.HitPercent:0}%";

            switch (_flow.LastOutcome)
            {
                case DuelOutcome.PlayerWon:
                {
                    _resHeading.text = "VICTORY";
                    var duel = _flow.CurrentDuel;
                    // For a pair of enemies, an empty pairName falls back to "Both are down."; a
                    // single ace uses its own defeat line.
                    _resLine.text = duel.Pair
                        ? (duel.pairName != "" ? duel.pairName + " are down." : "Both are down.")
                        : duel.ace.defeatLine;
                    _resStats.text = stats;
                    if (_flow.FreeDuel)
                    {
                        _resExtra.text = "";
                        _resPrimary.text = "Fly again";
                        Show(_resSecondary, true);
                    }
                    else if (!_flow.LastSortie)
                    {
                        // DuelIndex counts from zero, so after the first duel (index 0) the next
                        // one is labelled Sortie II and read from duels[1].
                        _resExtra.text = "Next: Sortie " + Roman(_flow.DuelIndex + 2) + " · " + Where(_flow.data.duels[_flow.DuelIndex + 1]);
                        _resPrimary.text = "Next sortie";
                        Show(_resSecondary, true);
                    }
                    else
                    {
                        _resExtra.text = "";
                        _resPrimary.text = "Continue";
                        Show(_resSecondary, false);
                    }
                    break;
                }
                case DuelOutcome.Draw:
                    // A draw is headed by the current look: "mist" gives a fuel message, and every
                    // other look gives nightfall.
                    _resHeading.text = _flow.Look.id == "mist" ? "LOW ON FUEL" : "NIGHT FALLS";
                    _resLine.text = "Both sides turn for home.";
                    _resStats.text = stats;
                    _resExtra.text = "";
                    _resPrimary.text = "Fly again";
                    Show(_resSecondary, true);
                    break;
                // Every outcome that is neither a win nor a draw counts as a loss here. Only three
                // causes get their own heading; Flak, Collided and Burned all read "SHOT DOWN".
                default:
                    _resHeading.AddToClassList("bs-heading-alert");
                    _resHeading.text = _flow.LastPlayerCause == DestroyCause.Crashed ? "CRASHED"
                        : _flow.LastPlayerCause == DestroyCause.BrokeUp ? "BROKE UP IN THE DIVE"
                        : _flow.LastPlayerCause == DestroyCause.Storm ? "TORN APART IN THE STORM"
                        : "SHOT DOWN";
                    _resLine.text = "Another machine is waiting on the field.";
                    _resStats.text = stats;
                    _resExtra.text = "";
                    _resPrimary.text = "Fly again";
                    Show(_resSecondary, true);
                    break;
            }
        }

        /// <summary>
        /// Fills the screen shown after a whole run of duels, and hands over to FillCareerResult in
        /// career play. It sets the secondary button text itself, while the duel screen gets its
        /// text from OnState.
        /// </summary>
        private void FillRunResult()
        {
            if (_flow.CareerSortie) { FillCareerResult(); return; }

            var d = _flow.RunStats;
            _resHeading.RemoveFromClassList("bs-heading-alert");
            _resHeading.text = "THE SKY IS YOURS";
            _resLine.text = _flow.Decoration;
            _resMedal.image = _flow.Decoration == "Distinguished Flying Cross" ? decorationDfc
                : _flow.Decoration == "Military Cross" ? decorationMc : decorationMid;
            Show(_resMedal, _resMedal.image != null);
            _resStats.text = $"Total time {FormatTime(d.time)} · Rounds fired {d.roundsFired} · Hits {d.HitPercent:0}% · Airframes lost {_flow.AirframesLost}";
            var b = GameSettings.Current.campaignBest;
            // A new best takes the place of the stored best line. With no stored best, the line is
            // left empty.
            _resExtra.text = _flow.NewBest ? "A new best."
                : (b.exists ? $"Best: {b.decoration} · {FormatTime(b.totalTime)}" : "");
            _resPrimary.text = "Fly again";
            _resSecondary.text = "Title";
            Show(_resSecondary, true);
        }

        /// <summary>
        /// Builds the pause menu. Resume is kept as the first item so OnPause can focus it.
        /// </summary>
        private void BuildPause()
        {
            _pause = MakeScreen("bs-dim");
            _pause.Add(Text("Paused", "bs-heading", true));
            _pauseFirst = Btn("Resume", () => _flow.SetPaused(false));
            _pause.Add(_pauseFirst);
            // Restart passes true to RestartDuel. OnPause hides this button in ironman play.
            _pauseRestart = Btn("Restart", () => _flow.RestartDuel(true));
            _pause.Add(_pauseRestart);
            _pause.Add(Btn("Settings", () => OpenOverlay(Overlay.Settings)));
            _pause.Add(Btn("Controls", () => OpenOverlay(Overlay.Controls)));
            // Leaving mid-sortie finishes it, so the pilot is asked first.
            _pause.Add(Btn("Quit to title", () => {
                if (_flow.SortieAtStake) OpenOverlay(Overlay.Abandon);
                else _flow.QuitToTitle();
            }));
        }

        /// <summary>
        /// Runs on every flow state change. It shows exactly the screen that matches the new state
        /// and hides the pause menu, then fills that screen and queues focus on its first control.
        /// </summary>
        private void OnState(FlowState from, FlowState to)
        {
            // A screen changing underneath (the sortie's over, say) drops any settings panel that was up.
            CloseOverlay(false);
            // The hero sequence is kept only on the title screen.
            if (to != FlowState.Title) EndHero();
            // The title stays hidden while the hero sequence is holding. Its focus is also skipped
            // then, in the title case below.
            Show(_title, to == FlowState.Title && !HeroHolding);
            Show(_intro, to == FlowState.DuelIntro);
            Show(_hud, to == FlowState.Duel);
            // The duel result and the run result share the same result panel; only the Fill method
            // differs.
            Show(_result, to == FlowState.DuelResult || to == FlowState.RunResult);
            Show(_loading, to == FlowState.Loading);
            Show(_briefing, to == FlowState.Briefing);
            Show(_letter, to == FlowState.Letter);
            Show(_pause, false);
            switch (to)
            {
                case FlowState.Title:
                    RefreshBest();
                    // Focus is set 50 ms later through the element's scheduler rather than during
                    // the display change.
                    if (!HeroHolding) _title.schedule.Execute(() => FocusQuietly(TitleFirst)).StartingIn(50);
                    break;
                case FlowState.DuelIntro:
                    FillIntro();
                    break;
                case FlowState.Briefing:
                    FillBriefing();
                    _briefGo.schedule.Execute(() => FocusQuietly(_briefGo)).StartingIn(50);
                    break;
                case FlowState.Letter:
                    FillLetter();
                    _letterNext.schedule.Execute(() => FocusQuietly(_letterNext)).StartingIn(50);
                    break;
                case FlowState.Duel:
                    ResetHud();
                    break;
                case FlowState.DuelResult:
                    // This is set before FillDuelResult, which does not change the secondary
                    // button's text.
                    _resSecondary.text = "Quit to title";
                    FillDuelResult();
                    _resPrimary.schedule.Execute(() => FocusQuietly(_resPrimary)).StartingIn(50);
                    break;
                case FlowState.RunResult:
                    FillRunResult();
                    _resPrimary.schedule.Execute(() => FocusQuietly(_resPrimary)).StartingIn(50);
                    break;
            }
        }

        /// <summary>
        /// Shows the pause menu only when no overlay is open, so an overlay opened from the pause
        /// menu stays on top alone. Unpausing also closes any open overlay.
        /// </summary>
        private void OnPause(bool paused)
        {
            if (!paused) CloseOverlay(false);
            Show(_pause, paused && _overlay == Overlay.None);
            // Restarting is pointless when one death is the end of it.
            Show(_pauseRestart, !_flow.Ironman);
            // Pausing hides the intro, the briefing and the HUD; resuming puts them back.
            Show(_intro, !paused && _flow.State == FlowState.DuelIntro);
            Show(_briefing, !paused && _flow.State == FlowState.Briefing);
            Show(_hud, !paused && _flow.State == FlowState.Duel);
            // Focus goes to Resume after the same 50 ms delay used for the other screens.
            if (paused) _pauseFirst.schedule.Execute(() => FocusQuietly(_pauseFirst)).StartingIn(50);
        }

        /// <summary>
        /// Runs every frame. The toast counts down with unscaled time, so Time.timeScale does not
        /// slow it, and it runs even before the flow exists.
        /// </summary>
        private void Update()
        {
            if (_toastTimer > 0f)
            {
                _toastTimer -= Time.unscaledDeltaTime;
                if (_toastTimer <= 0f) _toast.style.display = DisplayStyle.None;
            }
            if (_flow == null) return;
            UpdateHero();
            ScrollOverlayWithStick();
            // Three cases: a running duel updates the HUD; any other state silences the airframe
            // alarm; a paused duel holds it.
            if (_flow.State == FlowState.Duel && !_flow.Paused)
                UpdateHud();
            else if (_flow.State != FlowState.Duel)
                SilenceAirframeAlarm();
            else
                HoldAirframeAlarm();
            UpdateMist();
        }

        /// <summary>
        /// Opens a named overlay or pauses the game; any other name does nothing.
        /// </summary>
        public void DebugOpen(string which)
        {
            switch (which)
            {
                case "settings": OpenOverlay(Overlay.Settings); break;
                case "controls": OpenOverlay(Overlay.Controls); break;
                case "pause": _flow.SetPaused(true); break;
                case "freeduel": OpenOverlay(Overlay.FreeDuel); break;
                case "newcampaign": OpenOverlay(Overlay.NewCampaign); break;
            }
        }
        /// <summary>
        /// Shows whole minutes and zero-padded seconds, flooring the fraction and clamping
        /// negatives to zero. For example, 125.7 gives "2:05". Minutes are not capped, so 3725
        /// gives "62:05".
        /// </summary>
        private static string FormatTime(float seconds)
        {
            int s = Mathf.Max(0, Mathf.FloorToInt(seconds));
            return $"{s / 60}:{s % 60:00}";
        }
    }
}
