using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Barnstormer.Game;

namespace Barnstormer.UI
{
    public sealed partial class GameUI : MonoBehaviour
    {
        void BuildHud()
        {
            // mist first, so the instrument layer — built next — draws over the blanket
            _mist = new VisualElement();
            _mist.AddToClassList("hud-mist");
            _mist.pickingMode = PickingMode.Ignore;
            _mist.style.opacity = 0f;
            _root.Add(_mist);

            _hud = new VisualElement();
            _hud.AddToClassList("bs-layer");
            _hud.pickingMode = PickingMode.Ignore;
            _hud.style.display = DisplayStyle.None;
            _root.Add(_hud);

            // This must follow the creation of _hud, because the alarm is inserted into it.
            BuildAirframeAlarm();

            // one panel for the dials and the window's place, a centred row that slides as a unit
            var panel = Block(0f, null, 0f, PanelBottom);
            panel.style.flexDirection = FlexDirection.Row;
            panel.style.justifyContent = Justify.Center;
            panel.style.alignItems = Align.FlexEnd;
            _speedDial = new SpeedDial();
            _heightDial = new HeightDial();
            _compass = new CompassDial();
            _revCounter = new RevCounter();
            // the gap between the dials that the cockpit window sits in: the lens plus its frame
            var windowsPlace = new VisualElement { pickingMode = PickingMode.Ignore };
            windowsPlace.style.width = CockpitWidth + 4f;
            windowsPlace.style.flexShrink = 0f;
            _windowsPlace = windowsPlace;
            panel.Add(_revCounter);
            panel.Add(_speedDial);
            panel.Add(windowsPlace);
            panel.Add(_compass);
            panel.Add(_heightDial);
            _panel = panel;

            var side = Block(null, 28f, 36f, null);
            side.style.alignItems = Align.FlexEnd;          // bars right up against the right edge
            _rounds = Value(side, "ROUNDS", out _);
            side.Add(Text("GUN HEAT", "hud-label"));      // gun heat
            Bar(side, out _heatFill);

            var mission = Block(0f, 22f, 0f, null);
            mission.style.alignItems = Align.Center;
            _duelTitle = Text("", "hud-label");
            mission.Add(_duelTitle);
            _timer = Text("LAST LIGHT 4:00", "hud-timer");                 // twilight
            mission.Add(_timer);
            _notice = Text("", "bs-notice");
            _notice.style.fontSize = 24f;
            _notice.style.display = DisplayStyle.None;
            mission.Add(_notice);

            var status = Block(36f, null, null, 30f);
            status.Add(Text("ENGINE", "hud-label"));
            Bar(status, out _engineFill);
            status.Add(Text("AIRFRAME", "hud-label"));
            Bar(status, out _airframeFill);

            _scanner = new Scanner();
            _hud.Add(_scanner);

            // the look gauge: a labelled bar, hidden until shown
            _lookBox = new VisualElement();
            _lookBox.AddToClassList("hud-look");
            _lookBox.pickingMode = PickingMode.Ignore;
            _lookBox.Add(Text("LOOK", "hud-label"));
            Bar(_lookBox, out _lookFill);
            _lookBox.style.display = DisplayStyle.None;
            _hud.Add(_lookBox);

            _warnings = Block(0f, null, 0f, PanelTop);      // clear of the panel
            _warnings.style.alignItems = Align.Center;
            foreach (var msg in new[] { "STALL", "JAM — PRESS R", "OVERSPEED",
                        "WINGS OVERSTRESSED — EASE THE STICK", "OVER-REVVING — THROTTLE BACK",
                        "FIRE — DIVE TO PUT IT OUT", "ENGINE HIT",
                        "ENGINE FAILURE", "ENGINE DAMAGE", "ENGINE PROBLEMS",
                        "TURN BACK — ARCHIE HAS YOUR RANGE", "ARCHIE — JINK", "OUT OF AMMUNITION",
                        "OUT OF BOMBS — LAND TO RE-ARM", "THIS IS NOT YOUR FIELD",
                        "LOST HIM", "IN THE MIST", "STORM CELL — ROUGH AIR", "STORM CELL — SHE IS BREAKING UP" })
            {
                var l = Text(msg, "hud-warning");
                l.style.display = DisplayStyle.None;
                _warnings.Add(l);
                // Warnings are keyed by their exact text, dashes included. Warn must be passed the
                // same string, or the dictionary lookup throws.
                _warningLabels[msg] = l;
            }

            for (int i = 0; i < EnemyMarkers; i++)
            {
                // the label and its info line are separate labels
                _markers[i] = Text("", "hud-marker");
                _markers[i].style.display = DisplayStyle.None;
                _hud.Add(_markers[i]);
                _markerInfos[i] = Text("", "hud-marker-info");
                _markerInfos[i].style.display = DisplayStyle.None;
                _hud.Add(_markerInfos[i]);
            }
            var friendBlue = new Color(0.78f, 0.9f, 1f);
            for (int k = 0; k < FriendMarkers; k++) // friendly markers in their own colour
            {
                _friendMarkers[k] = Text("", "hud-marker");
                _friendMarkers[k].style.display = DisplayStyle.None;
                _friendMarkers[k].style.color = friendBlue;
                _hud.Add(_friendMarkers[k]);
                _friendInfos[k] = Text("", "hud-marker-info");
                _friendInfos[k].style.display = DisplayStyle.None;
                _friendInfos[k].style.color = friendBlue;
                _hud.Add(_friendInfos[k]);
            }
            _guideMarker = Text("", "hud-marker");
            _guideMarker.style.display = DisplayStyle.None;
            _guideMarker.style.color = Color.white;
            _guideMarker.style.width = 320;            // centred on its anchor
            _guideMarker.style.marginLeft = -160;
            _hud.Add(_guideMarker);
            _guideInfo = Text("", "hud-marker-info");
            _guideInfo.style.display = DisplayStyle.None;
            _guideInfo.style.color = Color.white;
            _hud.Add(_guideInfo);

            _pipNear = Dot("hud-pip-dot");
            _pipFar = Dot("hud-pip-dot");
            _pip = Dot("hud-pip");
            _lead = Dot("hud-lead");

            // The cockpit window: its frame holding the picture of the world, then the glass,
            // then the ring.
            _cockpit = new VisualElement();
            _cockpit.pickingMode = PickingMode.Ignore;
            _cockpit.style.position = Position.Absolute;
            _cockpit.style.left = Length.Percent(50);
            // Shifts the window left by half its width so it centres on the 50% anchor.
            // ApplyCockpitShape recomputes this for each shape.
            _cockpit.style.marginLeft = -0.5f * CockpitWidth;
            _cockpit.style.bottom = _cockpitBottom;
            _cockpit.style.width = CockpitWidth;
            _cockpit.style.height = CockpitHeight;
            _cockpit.style.overflow = Overflow.Hidden;     // clips the picture to the window
            _cockpit.style.display = DisplayStyle.None;

            _cockpitFrame = new VisualElement { pickingMode = PickingMode.Ignore };   // the lens, clipping the picture inside it
            _cockpitFrame.style.position = Position.Absolute;
            _cockpitFrame.style.left = 0;
            _cockpitFrame.style.top = 0;
            _cockpitFrame.style.overflow = Overflow.Hidden;
            _cockpitPicture = new VisualElement { pickingMode = PickingMode.Ignore };
            _cockpitPicture.style.position = Position.Absolute;
            _cockpitPicture.style.left = 0;
            _cockpitPicture.style.top = 0;
            _cockpitPicture.style.backgroundColor = Color.black;
            _cockpitPicture.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Cover);
            _cockpitFrame.Add(_cockpitPicture);
            _cockpit.Add(_cockpitFrame);

            _cockpitGlass = new VisualElement { pickingMode = PickingMode.Ignore };
            _cockpitBezel = new VisualElement { pickingMode = PickingMode.Ignore };
            // Both layers stretch over the whole window. The round shape later resizes the glass
            // to the ring's hole.
            foreach (var layer in new[] { _cockpitGlass, _cockpitBezel })
            {
                layer.style.position = Position.Absolute;
                layer.style.left = 0; layer.style.top = 0; layer.style.right = 0; layer.style.bottom = 0;
                _cockpit.Add(layer);
            }
            _cockpitGlass.style.backgroundImage = new StyleBackground(Resources.Load<Texture2D>("Gauges/GaugeGlass"));
            _cockpitBezel.style.backgroundImage = new StyleBackground(Resources.Load<Texture2D>("Gauges/WindowRing"));
            _hud.Add(_cockpit);
            ApplyCockpitShape();
        }

        /// <summary>
        /// Sets the window's shape: the one from the settings in test mode, otherwise the default one,
        /// and lays out the window, its frame and its picture for it. Does nothing if that shape is already shown.
        /// </summary>
        void ApplyCockpitShape()
        {
            // Outside test mode the shape is always 1. The setting is clamped to 0..2 so an
            // out-of-range value still maps to a defined WindowShape.
            int shape = TestMode.Active
                ? Mathf.Clamp(GameSettings.Current.cockpitWindowShape, 0, 2)
                : 1;
            // The _cockpit null check lets this be called before BuildHud. In that case nothing is
            // recorded, so the shape is applied once the window exists.
            if (shape == _cockpitShapeShown || _cockpit == null) return;
            _cockpitShapeShown = shape;
            CockpitShape = (WindowShape)shape;
            _cockpitSize = CockpitSizeOf(CockpitShape);
            float w = _cockpitSize.x, h = _cockpitSize.y;
            _cockpitBottom = CockpitBottomOf(CockpitShape);
            _cockpit.style.width = w;
            _cockpit.style.height = h;
            _cockpit.style.marginLeft = -0.5f * w;
            _cockpit.style.bottom = _cockpitBottom;
            // the width the dials space themselves into: the window lens plus its frame, wider than the lens
            if (_windowsPlace != null) _windowsPlace.style.width = w + 4f;
            bool round = CockpitShape == WindowShape.Circle;
            bool dome = CockpitShape == WindowShape.HalfCircle;
            bool arched = round || dome;
            Show(_cockpitGlass, round);                 // glass and ring only on the round window
            Show(_cockpitBezel, round);
            if (round)
            {
                // the ring's hole, centred on the window
                float hole = RoundHoleShare * w / 0.757f;
                float off = 0.5f * (w - hole);
                _cockpitGlass.style.left = off;
                _cockpitGlass.style.top = off;
                // Clears the zero right and bottom insets set at build time, so the width and
                // height below decide the glass's size instead of stretching it to the full
                // window.
                _cockpitGlass.style.right = StyleKeyword.Auto;
                _cockpitGlass.style.bottom = StyleKeyword.Auto;
                _cockpitGlass.style.width = hole;
                _cockpitGlass.style.height = hole;
            }
            float vw = round ? RoundViewShare * w : w;
            // A round window gets a square lens. A dome's lens is w by w, which the arched radius
            // turns into a full circle; the window's overflow clip cuts it at height h, so only
            // the top shows.
            float vh = round ? vw : dome ? w : h;
            float radius = arched ? 0.5f * vw : 0f;
            // For example, w = 200 and a view share of 0.8 give vw = 160 and an inset of 20.
            float inset = round ? 0.5f * (w - vw) : 0f;     // of the full window box; the lens stays centred on it
            _cockpitFrame.style.left = inset;
            _cockpitFrame.style.top = inset;
            _cockpitFrame.style.width = vw;
            _cockpitFrame.style.height = vh;
            _cockpitFrame.style.borderTopLeftRadius = _cockpitFrame.style.borderTopRightRadius = radius;
            _cockpitFrame.style.borderBottomLeftRadius = _cockpitFrame.style.borderBottomRightRadius = radius;
            float border = round ? 0f : dome ? 3f : 2f;
            var frameColour = arched ? new Color(0.72f, 0.58f, 0.33f, 0.95f) : new Color(0.95f, 0.91f, 0.82f, 0.7f);
            _cockpitFrame.style.borderTopWidth = _cockpitFrame.style.borderLeftWidth = _cockpitFrame.style.borderRightWidth = _cockpitFrame.style.borderBottomWidth = border;
            _cockpitFrame.style.borderTopColor = _cockpitFrame.style.borderLeftColor = _cockpitFrame.style.borderRightColor = _cockpitFrame.style.borderBottomColor = frameColour;
            _cockpitPicture.style.width = vw - 2f * border;
            // A dome has no bottom frame border, because that line is drawn on the window itself
            // below. Its picture therefore loses only one border's height, while a rectangle loses
            // two.
            _cockpitPicture.style.height = round ? vw : h - (dome ? border : 2f * border);
            _cockpit.style.borderBottomWidth = dome ? border : 0f;
            _cockpit.style.borderBottomColor = frameColour;
            // Warnings stay at least at PanelTop. When the window reaches higher, they sit 4 above
            // its top edge.
            if (_warnings != null) _warnings.style.bottom = Mathf.Max(PanelTop, _cockpitBottom + h + 4f);
            // -1 matches no slide amount, since t is always within 0 to 1. The next
            // SlideInstruments call therefore cannot return early and reapplies the drop to the
            // resized window.
            _instrumentsOut = -1f; // settle the panel below the new window on the next pass
        }
        
        /// <summary>
        /// Whether a box centred at (x, y) on a w by h screen would overlap the shown cockpit window,
        /// allowing for the panel's current drop.
        /// </summary>
        bool UnderCockpit(float x, float y, float w, float h, float halfWidth, float halfHeight)
        {
            return CockpitWindowShown
                && Mathf.Abs(x - 0.5f * w) < 0.5f * CockpitWidth + halfWidth
                && y > h - _cockpitBottom - CockpitHeight - halfHeight + InstrumentsOut * PanelDrop;
        }

        /// <summary>
        /// If the box overlaps the cockpit window, moves it up to sit just above it.
        /// </summary>
        /// <returns>True if the box had to move.</returns>
        bool ClearOfCockpit(ref float x, ref float y, float w, float h, float halfWidth, float halfHeight)
        {
            if (!UnderCockpit(x, y, w, h, halfWidth, halfHeight)) return false;
            // Places the centre so the box's bottom edge just touches the window's top edge. x is
            // never changed.
            y = h - _cockpitBottom - CockpitHeight - halfHeight + InstrumentsOut * PanelDrop;
            return true;
        }

        /// <summary>
        /// Slides the panel and the cockpit window down and the scanner up by the look amount.
        /// With reduced motion it snaps between the two ends.
        /// </summary>
        void SlideInstruments(float look)
        {
            // With reduced motion the look amount snaps at the halfway mark: 0.4 gives 0 and 0.6
            // gives 1. There is no smoothing.
            float t = GameSettings.Current.reducedMotion
                ? (look > 0.5f ? 1f : 0f)
                : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(look));
            bool endState = t == 0f || t == 1f;
            // The two end states are always applied exactly. Changes between them smaller than
            // 0.0005 are skipped so the styles are not rewritten every frame for nothing.
            if (t == _instrumentsOut || (!endState && Mathf.Abs(t - _instrumentsOut) < 0.0005f)) return;
            _instrumentsOut = t;
            var drop = new Translate(0, t * PanelDrop);
            _panel.style.translate = drop;
            _cockpit.style.translate = drop;
            _scanner.style.translate = new Translate(0, -t * ScannerLift);
        }

        VisualElement Dot(string cls)
        {
            var d = new VisualElement();
            d.AddToClassList(cls);
            d.pickingMode = PickingMode.Ignore;
            d.style.display = DisplayStyle.None;
            _hud.Add(d);
            return d;
        }

        void ResetHud()
        {
            _lastRounds = _lastTimer = -1;
            // Settling before the slide reset puts the dials straight at their rest position for
            // the new flight.
            _speedDial.Settle();        // the initial position without the bounce
            _heightDial.Settle();
            _revCounter.Settle();
            _compass.Settle();
            SlideInstruments(0f);
            ResetMap();
            _noticeTimer = 0f;
            _notice.style.display = DisplayStyle.None;
            // Career sorties show the mission number and title, with " · IRONMAN" appended for
            // ironman runs. Duels show the duel title and the opponent.
            if (_flow.CareerSortie)
                _duelTitle.text = string.Format("MISSION {0} · {1}{2}", _flow.Mission.number,
                    _flow.Mission.title.ToUpperInvariant(), _flow.Ironman ? " · IRONMAN" : "");
            else _duelTitle.text = _flow.CurrentDuel.title + " · " + OpponentName(_flow.CurrentDuel).ToUpperInvariant();
            // The mist look counts down fuel instead of daylight.
            _timerWord = _flow.Look.id == "mist" ? "FUEL" : "LAST LIGHT";
            foreach (var l in _warningLabels.Values) l.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Shows or hides a warning; a shown one flashes.
        /// </summary>
        void Warn(string key, bool on)
        {
            // An unknown key throws KeyNotFoundException here.
            var l = _warningLabels[key];
            // Uses unscaled time, so warnings keep flashing while time is scaled or paused. Each
            // 0.9 s cycle is bright for 0.65 s and dim for 0.25 s.
            bool flash = on && Mathf.Repeat(Time.unscaledTime, 0.9f) < 0.65f;
            l.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            l.style.opacity = flash ? 1f : 0.35f;
        }

        // The airframe alarm: a red vignette over the screen that pulses while the airframe
        // is overstressed or past the critical line, and fades away when neither holds.

        /// <summary>This frame's alarm level.</summary>
        public float AirframeAlarm { get { return _alarmLevel; } }

        /// <summary>The glow actually shown this frame.</summary>
        public float AirframeAlarmShown { get; private set; }

        void BuildAirframeAlarm()
        {
            // HideAndDontSave keeps the generated texture out of saved scenes and scene unloads.
            // Clamp stops the edges bleeding when the texture is stretched over the screen.
            _alarmPicture = new Texture2D(96, 96, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[96 * 96];
            for (int y = 0; y < 96; y++)
                for (int x = 0; x < 96; x++)
                {
                    float nx = (x + 0.5f) / 96f * 2f - 1f, ny = (y + 0.5f) / 96f * 2f - 1f;
                    // The distance is divided by √2 so the corners reach 1. The inner 12% of that
                    // radius stays at t = 0, and the ramp spans the remaining 88%.
                    float t = Mathf.Clamp01((Mathf.Sqrt(nx * nx + ny * ny) / 1.4142f - 0.12f) / 0.88f);
                    // Smoothstep eases the edge of the clear centre and the approach to the
                    // corners.
                    t = t * t * (3f - 2f * t);
                    // Alpha runs from 0.2 × 255 ≈ 51 at the centre to 0.72 × 255 ≈ 184 at the
                    // corners. That value is then scaled by the element's opacity.
                    px[y * 96 + x] = new Color32(217, 22, 12, (byte)(255f * Mathf.Lerp(0.2f, 0.72f, t)));
                }
            _alarmPicture.SetPixels32(px);
            _alarmPicture.Apply();
            _alarm = new VisualElement { pickingMode = PickingMode.Ignore };
            _alarm.style.position = Position.Absolute;
            _alarm.style.left = _alarm.style.right = _alarm.style.top = _alarm.style.bottom = 0;
            _alarm.style.backgroundImage = new StyleBackground(_alarmPicture);
            _alarm.style.opacity = 0f;
            _alarm.style.display = DisplayStyle.None;
            _hud.Insert(0, _alarm);   // first in the HUD, under everything else in it
        }

        void UpdateAirframeAlarm(Flight.Aircraft p)
        {
            // A zero maximum health counts as full condition, which avoids a division by zero.
            float condition = p.spec.airframeHealth > 0f ? p.airframeHealth / p.spec.airframeHealth : 1f;
            // A destroyed aircraft never raises the alarm. Its level then falls toward zero.
            bool breaking = !p.destroyed && (p.airspeed > p.spec.neverExceed || p.overstressed);
            bool critical = !p.destroyed && condition <= AirframeCritical;
            float target = breaking ? 1f : critical ? 0.7f : 0f;
            float dt = Time.unscaledDeltaTime;
            // The level rises by one full unit over 0.15 s and falls by one unit over 0.45
            // s. For example, dropping from 0.7 to 0 takes about 0.32 s.
            _alarmLevel = Mathf.MoveTowards(_alarmLevel, target, dt / (target > _alarmLevel ? 0.15f : 0.45f));
            // Below 0.001 the alarm counts as off. Silencing it also resets the phase, so the next
            // alarm starts its pulse from the dim end.
            if (_alarmLevel <= 0.001f) { SilenceAirframeAlarm(); return; }
            // The phase advances in cycles, so the rate is pulses per second. Breaking pulses at a
            // different rate from a shot-up airframe.
            _alarmPhase += dt * (breaking ? AlarmBreakingRate : AlarmShotUpRate);
            float beat = GameSettings.Current.reducedMotion
                ? 0.55f
                : 0.5f - 0.5f * Mathf.Cos(_alarmPhase * 2f * Mathf.PI);
            AirframeAlarmShown = _alarmLevel * Mathf.Lerp(0.22f, 1f, beat);
            _alarm.style.opacity = AirframeAlarmShown;
            _alarm.style.display = DisplayStyle.Flex;
        }

        /// <summary>Holds the alarm at a steady, dimmed glow without the pulse.</summary>
        void HoldAirframeAlarm()
        {
            if (_alarm == null || _alarmLevel <= 0.001f) return;
            // Holding dims the glow to 0.3 of its level with no pulse. Nothing is shown if the
            // alarm is already off.
            AirframeAlarmShown = _alarmLevel * 0.3f;
            _alarm.style.opacity = AirframeAlarmShown;
        }

        /// <summary>Turns the alarm off at once.</summary>
        void SilenceAirframeAlarm()
        {
            if (_alarm == null) return;
            _alarmLevel = 0f;
            _alarmPhase = 0f;
            AirframeAlarmShown = 0f;
            _alarm.style.opacity = 0f;
            _alarm.style.display = DisplayStyle.None;
        }
    }
}
