using System;
using System.Collections.Generic;
using Barnstormer.Flight;
using Barnstormer.Game;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Barnstormer.UI
{
    public sealed partial class GameUI : MonoBehaviour
    {
        private void UpdateHud()
        {
            DuelSim sim = _flow.Sim;
            Aircraft p = sim.player;
            UpdateAirframeAlarm(p);
            float dt = Time.deltaTime;

            // The speed dial's scale is set by the never-exceed speed.
            _speedDial.Show(p.airspeed, p.spec.neverExceed, dt);
            // Height is read against the altimeter's zero, not world zero.
            _heightDial.Show(p.pos.y - _flow.AltimeterZero, dt);
            // The rev counter's full scale is 118% of rated rpm, leaving room to show
            // over-revving.
            _revCounter.Show(p.spec.propRpm * p.RevsCounted01, p.spec.propRpm * 1.18f, dt);
            _compass.Show(p.HeadingDeg, dt);
            MissionRun run = _flow.CareerSortie ? sim.mission : null;
            // Rounds change a few times a sortie but this runs every frame: write
            // only on change, and prepend nothing dynamic.
            if (p.ammo != _lastRounds)
            {
                _rounds.text = p.ammo.ToString();
                _lastRounds = p.ammo;
            }
            if (run != null)
            {
                _timer.text = ObjectiveText(sim, run);
            }
            else
            {
                // Ceiling, so the clock reads 1 until time is truly gone and only reaches 0 at the
                // end. Text is rebuilt only when the whole second changes.
                int t = Mathf.CeilToInt(sim.TimeRemaining);
                if (t != _lastTimer)
                {
                    _timer.text = _timerWord + " " + FormatTime(t);
                    _lastTimer = t;
                }
            }
            // The decrement sits inside the condition, so it only runs while a notice is live. The
            // notice is hidden on the frame the timer crosses zero.
            if (_noticeTimer > 0f && (_noticeTimer -= Time.deltaTime) <= 0f)
                _notice.style.display = DisplayStyle.None;

            _heatFill.style.width = Length.Percent(100f * p.gunHeat);
            _heatFill.EnableInClassList("hud-bar-alert", p.gunHeat > p.spec.guns.jamThreshold || p.jammed);
            float eng = Mathf.Clamp01(p.engineHealth / p.spec.engineHealth);
            float air = Mathf.Clamp01(p.airframeHealth / p.spec.airframeHealth);
            _engineFill.style.width = Length.Percent(100f * eng);
            _engineFill.EnableInClassList("hud-bar-alert", eng < 0.4f);
            _airframeFill.style.width = Length.Percent(100f * air);
            _airframeFill.EnableInClassList("hud-bar-alert", air < 0.4f);
            Warn("STALL", p.stalled && !p.destroyed);
            Warn("JAM — PRESS R", p.jammed && p.clearTimer <= 0f);
            Warn("OVERSPEED", p.airspeed > p.spec.neverExceed);
            Warn("WINGS OVERSTRESSED — EASE THE STICK", p.overstressed && !p.destroyed);
            Warn("OVER-REVVING — THROTTLE BACK", p.overRevving && !p.destroyed);
            Warn("FIRE — DIVE TO PUT IT OUT", p.onFire);
            // The engine. Held back while she burns, so the fire warning speaks alone.
            bool engWarn = eng < 0.6f && !p.onFire && !p.destroyed;
            // A real failure and an ill-tune fail the same way; say which went.
            bool engHit = p.engineShot >= p.engineWorn + p.engineFault;
            Warn("ENGINE HIT", engWarn && engHit);
            // The 0.22 split keeps FAILURE apart from DAMAGE and PROBLEMS, so at most one engine
            // warning is on at once.
            Warn("ENGINE FAILURE", engWarn && !engHit && eng <= 0.22f);
            Warn("ENGINE DAMAGE", engWarn && !engHit && eng > 0.22f && p.engineWorn >= p.engineFault);
            Warn("ENGINE PROBLEMS", engWarn && !engHit && eng > 0.22f && p.engineFault > p.engineWorn);
            Warn("TURN BACK — ARCHIE HAS YOUR RANGE", sim.arenaFlak && sim.OutsideArena(p));
            Warn("ARCHIE — JINK", sim.ArchieOnPlayer && !p.destroyed);
            Warn("OUT OF AMMUNITION", p.ammo == 0 && p.spec.ammo > 0);
            Warn("OUT OF BOMBS — LAND TO RE-ARM", run != null && run.OutOfBombs);
            Warn("THIS IS NOT YOUR FIELD", run != null && run.atWrongField);

            // Lost him: enemies still flying, and none of them in sight.
            bool anyLive = false, anySeen = false;
            foreach (Aircraft a in sim.enemies)
            {
                if (a.destroyed || a.onGround || a.parked) continue;
                anyLive = true;
                if (sim.CanSee(p, a)) anySeen = true;
            }
            Warn("LOST HIM", anyLive && !anySeen && !p.destroyed);
            Warn("IN THE MIST", p.inMist && !p.destroyed);
            // A storm cell: the message says which worry is the loud one.
            bool inCell = sim.weather.cellDraught > 0f && sim.clouds != null
                && sim.clouds.InCloud(p.pos) && !p.destroyed;
            Warn("STORM CELL — ROUGH AIR", inCell && !p.inStormCore);
            Warn("STORM CELL — SHE IS BREAKING UP", p.inStormCore && !p.destroyed);
            // This rewrites the label Warn has just shown under this exact key, so the two strings
            // must be kept identical. The count is whole seconds, ceiling of 10 minus fireTimer.
            if (p.onFire) _warningLabels["FIRE — DIVE TO PUT IT OUT"].text =
                $"FIRE — DIVE TO PUT IT OUT  {Mathf.CeilToInt(10f - p.fireTimer)}";

            UpdateMarkers(sim);
            UpdateGuide(sim, run);
            UpdateCockpitWindow();
            UpdateMap(sim, run);
            // The instruments slide away with the look-around, and with the map.
            SlideInstruments(Mathf.Max(rig != null && !sim.planar ? rig.LookAmount : 0f, _mapShown));

            // The look-behind cue: orbit camera only.
            bool enemyShown = _flow.enemyView != null && _flow.enemyView.gameObject.activeSelf;
            // The cue also shows while the look charge refills, not only while looking. 0.999
            // absorbs float drift at full charge.
            bool looking = !sim.planar && rig != null && (rig.LookingAtEnemy || rig.LookCharge01 < 0.999f);
            _lookBox.style.display = looking ? DisplayStyle.Flex : DisplayStyle.None;
            if (looking)
            {
                _lookFill.style.width = Length.Percent(100f * rig.LookCharge01);
                _lookFill.EnableInClassList("hud-bar-alert", rig.LookSecondsLeft < 0.5f);
            }

            // The scanner: where the enemy is, with the view's own yaw marked across
            // it. Hidden in the planar view and while the cues are off.
            _scanner.style.display = sim.planar || !_flow.CuesShown
                ? DisplayStyle.None : DisplayStyle.Flex;
            if (!sim.planar && _flow.CuesShown)
            {
                // The second Mark is on this picture too, so the glance that
                // counts them is one glance.
                bool shown2 = sim.enemy2 != null && _flow.enemy2View != null
                    && _flow.enemy2View.gameObject.activeSelf;
                // Without a camera rig the view yaw falls back to 30 degrees.
                _scanner.Set(p, sim.enemy, enemyShown && sim.CanSee(p, sim.enemy),
                    sim.arenaFlak && sim.OutsideArena(p),
                    rig != null ? rig.CurrentYawDeg : 30f,
                    sim.enemy2, shown2 && sim.CanSee(p, sim.enemy2));
            }
        }

        private static void Place(VisualElement el, Vector3 vp, float w, float h, bool on)
        {
            // vp.z > 1 needs the point more than one unit in front of the camera. Anything behind
            // or right at the lens is hidden, not drawn with a flipped projection.
            on = on && vp.z > 1f && vp.x > 0f && vp.x < 1f && vp.y > 0f && vp.y < 1f;
            el.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            if (on) { el.style.left = vp.x * w; el.style.top = (1f - vp.y) * h; }
        }

        /// <summary>Where a round fired now is, t seconds on — gravity down.</summary>
        private static Vector3 GunLine(Aircraft p, float t)
        {
            Vec3 q = p.MuzzlePosition + (p.vel + p.Forward * p.spec.guns.muzzleVelocity) * t;
            // 4.903325 is half of standard gravity (9.80665 m/s²), so this is the ½·g·t² drop. The
            // round starts with the aircraft's own velocity plus the muzzle velocity along the
            // nose, and only gravity acts on it after that.
            return new Vector3(q.x, q.y - 4.903325f * t * t, q.z);
        }

        private void UpdateMarkers(DuelSim sim)
        {
            float w = _root.resolvedStyle.width, h = _root.resolvedStyle.height;
            // Before the first layout pass the resolved width is NaN or 0. Nothing can be placed
            // until then.
            if (rig == null || float.IsNaN(w) || w <= 0f) return;
            Aircraft p = sim.player;
            bool imperial = GameSettings.Current.imperial;
            // Every live bandit in sight gets a marker; a raider's is doubled.
            for (int i = 0; i < EnemyMarkers; i++)
            {
                Aircraft a = i < sim.enemies.Count ? sim.enemies[i] : null;
                bool show = _flow.CuesShown
                    && a != null && !a.destroyed && !a.onGround && !a.parked && sim.CanSee(p, a);
                // On a raid, a bomber already out of the fight gets no marker.
                MissionRun raid = _flow.Run != null && _flow.Run.spec.kind == MissionKind.Intercept
                    ? _flow.Run : null;
                // Raid markers skip bombers that are out of the fight; the doubled diamond marks a
                // raider.
                if (show && raid != null && raid.OutOfIt(a)) show = false;
                if (!show)
                {
                    _markers[i].style.display = DisplayStyle.None;
                    _markerInfos[i].style.display = DisplayStyle.None;
                    continue;
                }
                PlaceMarker(_markers[i], _markerInfos[i], p, a, w, h, imperial, raid != null && raid.IsRaider(a) ? "◆◆" : "◆");
            }
            // Our own: hollow diamonds, while they fly and are in sight.
            for (int i = 0; i < FriendMarkers; i++)
            {
                Aircraft a = i < sim.friends.Count ? sim.friends[i] : null;
                if (!_flow.CuesShown || a == null || a.destroyed || a.parked || !sim.CanSee(p, a))
                {
                    _friendMarkers[i].style.display = DisplayStyle.None;
                    _friendInfos[i].style.display = DisplayStyle.None;
                    continue;
                }
                PlaceMarker(_friendMarkers[i], _friendInfos[i], p, a, w, h, imperial, "◇");
            }
            Aircraft t = _flow.Target;
            // With no target the player stands in as the target and enemyLive is false. The pips
            // still draw at their default time, and the lead mark stays hidden.
            if (t == null) { DrawGunLine(sim, p, p, 0f, false, w, h); return; }
            float range = Vec3.Distance(p.pos, t.pos);
            bool enemyLive = !t.destroyed && !t.onGround && sim.CanSee(p, t);
            DrawGunLine(sim, p, t, range, enemyLive, w, h);
        }

        // Range to the nearest ten yards; height difference to the nearest fifty feet.
        public static string RangeWords(float metres)
        {
            // Worked example: 455 m × 1.09361 = 497.6 yd, /10 = 49.76, rounds to 50, giving "500
            // yd".
            int yd = Mathf.RoundToInt(metres * 1.09361f / 10f) * 10;
            return $"{yd} yd";
        }

        public static string HeightWords(float metresAbove)
        {
            // Worked examples: 20 m is 65.6 ft, /50 = 1.31, which gives 50 ft. 7 m is 23 ft, /50 =
            // 0.46, which rounds to 0 and shows "LEVEL", with no arrow.
            int ft = Mathf.RoundToInt(Mathf.Abs(metresAbove) * HeightDial.FeetPerMetre / 50f) * 50;
            return ft == 0 ? "LEVEL" : $"{(metresAbove > 0f ? "▲" : "▼")} {ft} ft";
        }

        /// <summary>
        /// Where an aircraft's marker and its range sit: on screen the mark, with
        /// range and height hung under it; at the screen edge, behind, or under the
        /// cockpit window an arrow with the range beside it.
        /// </summary>
        private void PlaceMarker(Label marker, Label markerInfo,
            Aircraft p, Aircraft e, float w, float h, bool imperial, string mark)
        {
            float range = Vec3.Distance(p.pos, e.pos);
            Vector3 v = rig.WorldToViewport(AircraftView.ToUnity(e.pos));
            // Behind the camera the projection flips: mirror it and pin it to the
            // bottom edge.
            bool behind = v.z <= 0f;
            // When the point is behind the camera, x is mirrored and y is forced to -1. That makes
            // "edge" true, and the glyph test below falls through to ▼.
            if (behind) { v.x = 1f - v.x; v.y = -1f; }
            bool edge = behind || v.x < 0.02f || v.x > 0.98f || v.y < 0.03f || v.y > 0.97f;
            // A mark under the cockpit window's glass is shown as an arrow instead.
            bool undercockpit = !edge && UnderCockpit(v.x * w, (1f - v.y) * h, w, h, 30f, 30f);
            marker.style.display = DisplayStyle.Flex;
            markerInfo.style.display = edge || undercockpit ? DisplayStyle.None : DisplayStyle.Flex;
            string rng = RangeWords(range), ht = HeightWords(e.pos.y - p.pos.y);
            if (edge || undercockpit)
            {
                // Pin the arrow inside the edge and carry the range next to it.
                Vector2 ev = new Vector2(Mathf.Clamp(v.x, 0.07f, 0.93f), Mathf.Clamp(v.y, 0.22f, 0.80f));
                // The tests run in order: left/right, then top, then bottom. A mark off a corner
                // therefore gets a side arrow.
                string glyph = v.x < 0.02f ? "◀" : v.x > 0.98f ? "▶" : v.y > 0.97f ? "▲" : "▼";
                float ex = ev.x * w, ey = (1f - ev.y) * h;
                ClearOfCockpit(ref ex, ref ey, w, h, 75f, 22f);
                // This overrides the edge glyph. Once undercockpit holds, the edge tests above are
                // all false, so the glyph would otherwise have been ▼ anyway.
                if (undercockpit) glyph = "▼";   // below the nose: point him down
                marker.text = glyph + " " + rng;
                marker.style.left = ex; marker.style.top = ey;
                return;
            }
            // Size the diamond's screen square to 5.5 m, floor 26, cap 150.
            float mpp = rig.MetresPerPixel(AircraftView.ToUnity(e.pos));
            // The metres-per-pixel figure is in screen pixels. Multiplying by h/Screen.height
            // turns it into panel units. Max(…, 1) guards a zero screen height. For example, at
            // 0.05 m/px on a 1080 screen with a 1080 panel, half is 110.
            float half = Mathf.Clamp(5.5f / mpp * (h / Mathf.Max(Screen.height, 1)), 26f, 150f);
            marker.text = mark;
            marker.style.left = v.x * w;
            marker.style.top = (1f - v.y) * h - half - 8f;
            // Range first, height after, under the diamond and clear of the cockpit.
            markerInfo.text = rng + "  " + ht;
            float ix = v.x * w, iy = (1f - v.y) * h + half;
            ClearOfCockpit(ref ix, ref iy, w, h, 100f, 14f);
            markerInfo.style.left = ix; markerInfo.style.top = iy;
        }

        private string ObjectiveText(DuelSim sim, MissionRun run)
        {
            if (run.phase == SortiePhase.Complete) return "DOWN SAFELY";
            if (run.objectiveComplete) return "RETURN TO BASE AND LAND";
            string t = _flow.Mission.hud;
            switch (run.spec.kind)
            {
                case MissionKind.Reconnaissance:
                    t += $" — PLATES {run.platesExposed}/{run.spec.plates}";
                    if (run.overTarget) t += Mathf.Abs(sim.player.Bank) < run.spec.reconBankLimitDeg * Mathf.Deg2Rad
                        ? " · EXPOSING" : " · HOLD HER LEVEL";
                    break;
                case MissionKind.Bombing:
                    t += $" — BOMBS {sim.player.bombs}";
                    break;
                case MissionKind.Escort:
                    if (run.BombersUp)
                    {
                        int alive = 0;
                        foreach (Aircraft b in sim.friends) if (!b.destroyed) alive++;
                        t += $" — BOMBERS {alive}/{sim.friends.Count}";
                    }
                    else t += " — JOIN THEM OVER THE VALLEY MOUTH";
                    break;
                case MissionKind.Intercept:
                    // The count of bombers to go, and how many have been taken out
                    // of it one way or the other. Patrol until they appear.
                    if (run.RaidUp) t += $" — BOMBERS {run.raidersComing} COMING · {run.raidersDown + run.raidersTurned} STOPPED";
                    else t += " — CLIMB OUT UP THE VALLEY";
                    break;
            }
            return t;
        }

        private void Notice(string text, float seconds = 6f)
        {
            _notice.text = text;
            _notice.style.display = DisplayStyle.Flex;
            _noticeTimer = seconds;
        }

        private void OnSortieEvent(SimEvent e)
        {
            // Only career sorties produce these notices.
            if (_flow == null || !_flow.CareerSortie) return;   // duel / practice have their own words
            MissionRun run = _flow.Run;
            // A raid has its own wording: it is our flight that goes down, and our
            // hangars that burn.
            bool raid = run != null && run.spec.kind == MissionKind.Intercept;
            switch (e.type)
            {
                case SimEventType.ObjectiveComplete:
                    Notice(raid ? "THE RAID IS BROKEN — LAND" : "OBJECTIVE COMPLETE — RETURN TO BASE AND LAND", 9f);
                    break;
                case SimEventType.Rearmed:
                    Notice("RE-ARMED", 5f);
                    break;
                case SimEventType.FriendLost:
                    Notice(raid ? "ONE OF YOUR FLIGHT IS DOWN" : "BOMBER LOST", 6f);
                    break;
                // Only the event with index 0 is announced, so the message comes once and not for
                // every joining bomber.
                case SimEventType.FriendArrived when e.index == 0:
                    Notice(raid ? "YOUR FLIGHT IS WITH YOU" : "THE BOMBERS ARE COMING UP — STAY WITH THEM", raid ? 5f : 7f);
                    break;
                case SimEventType.EnemySighted:
                    Notice(raid ? "THE RAID IS COMING DOWN THE VALLEY — GO FOR THE BOMBERS" : "ENEMY AIRCRAFT", raid ? 8f : 4f);
                    break;
                // Only indices below the plate count are shown.
                case SimEventType.PlateExposed when run != null && e.index < run.spec.plates:
                    Notice($"PLATE {e.index}", 1.6f);
                    break;
                case SimEventType.TargetDestroyed:
                    Notice(raid ? "THE HANGARS ARE BURNING" : "TARGET DESTROYED", raid ? 8f : 4f);
                    break;
                case SimEventType.RaiderTurnedBack:
                    Notice("A BOMBER HAS TURNED BACK", 5f);
                    break;
                case SimEventType.Twist:
                    Notice(Career.TwistNotice((Twist)e.index), 9f);
                    break;
                case SimEventType.BalloonDestroyed:
                    Notice("BALLOON DOWN", 4f);
                    break;
                case SimEventType.Destroyed:   // on a raid, only a raider's loss is told
                    // Id 0 is the player's own machine; on a raid only a raider's kill is announced.
                    if (!raid || e.aircraftId == 0 || _flow.Sim == null) break;
                    Aircraft gone = _flow.Sim.Get(e.aircraftId);
                    if (gone == null || !run.IsRaider(gone)) break;
                    Notice("BOMBER DOWN", 5f);
                    break;
                case SimEventType.BombBurst:   // the raid's bombs on our aerodrome
                    // Hits on a target that is already destroyed are not announced again.
                    if (!raid || run.spec.target == null || run.spec.target.destroyed) break;
                    Notice("BOMBS ON THE AERODROME", 5f);
                    break;
            }
        }

        /// <summary>
        /// The way to go: an arrow with a word and the range, pointing to the
        /// target, the bombers, the patrol line, the raid or home. Hidden once the
        /// sortie is over or what it points at is already in view.
        /// </summary>
        private void UpdateGuide(DuelSim sim, MissionRun run)
        {
            float w = _root.resolvedStyle.width, h = _root.resolvedStyle.height;
            bool show = run != null && rig != null && !float.IsNaN(w) && w > 0f
                && !sim.player.destroyed
                && run.phase != SortiePhase.Failed
                && run.phase != SortiePhase.Complete;
            if (show && !_flow.GuideHome && run.spec.kind == MissionKind.Escort && run.BombersUp)
                show = false;                                       // the bombers are up
            if (show && !_flow.GuideHome && run.spec.kind == MissionKind.Dogfight && _flow.Target != null)
                show = false;                                       // the gate is up
            // The raid's way in: patrol to the valley mouth, and once the raid is
            // up the arrow goes to the lead bomber until he is in sight and close.
            if (show && !_flow.GuideHome && run.spec.kind == MissionKind.Intercept && run.RaidUp)
            {
                Aircraft lead = run.LeadRaider;
                // Hide only when he is BOTH seen and close.
                if (lead == null || (sim.CanSee(sim.player, lead)
                    && Vec3.Distance(lead.pos, sim.player.pos) < 1500f)) show = false;
            }
            // With the cues off, only the way home is shown.
            if (show && !_flow.CuesShown && !_flow.GuideHome) show = false;
            if (!show)
            {
                _guideMarker.style.display = DisplayStyle.None;
                _guideInfo.style.display = DisplayStyle.None;
                return;
            }
            bool imperial = GameSettings.Current.imperial;
            Vec3 guidePoint = _flow.GuidePoint;
            float ground = sim.terrain.HeightAt(guidePoint.x, guidePoint.z);
            // The aim point is lifted to the terrain height, so a point below ground still
            // projects to something visible.
            Vec3 aim = new Vec3(guidePoint.x, Mathf.Max(guidePoint.y, ground), guidePoint.z);
            Vec3 d = aim - sim.player.pos;
            float hd = d.HorizontalLength;
            // Imperial switches from yards to miles above 1600 m; yards are rounded to tens.
            string rng = imperial
                ? (hd > 1600f ? $"{hd / 1609.34f:0.0} mi" : $"{Mathf.RoundToInt(hd * 1.09361f / 10f) * 10} yd")
                : (hd > 1000f ? $"{hd / 1000f:0.0} km" : $"{Mathf.RoundToInt(hd / 10f) * 10} m");
            string word = _flow.GuideHome ? "HOME"
                : run.spec.kind == MissionKind.Escort ? "BOMBERS"
                : run.spec.kind == MissionKind.Dogfight ? "PATROL"
                : run.spec.kind == MissionKind.Intercept ? (run.RaidUp ? "THE RAID" : "PATROL")
                : "TARGET";
            Vector3 v = rig.WorldToViewport(AircraftView.ToUnity(aim));
            bool behind = v.z <= 0f;
            if (behind) { v.x = 1f - v.x; v.y = -1f; }   // behind: mirrored, pinned to the bottom edge
            // The guide's edge band is slightly wider than the markers' band, and its pinned range
            // is narrower vertically, so the two arrows do not stack.
            bool edge = behind || v.x < 0.03f || v.x > 0.97f || v.y < 0.04f || v.y > 0.96f;
            _guideMarker.style.display = DisplayStyle.Flex;
            _guideInfo.style.display = DisplayStyle.None;
            if (edge)
            {
                Vector2 ev = new Vector2(Mathf.Clamp(v.x, 0.1f, 0.9f), Mathf.Clamp(v.y, 0.23f, 0.66f));
                string glyph = v.x < 0.03f ? "◀" : v.x > 0.97f ? "▶" : v.y > 0.96f ? "▲" : "▼";
                float ex = ev.x * w, ey = (1f - ev.y) * h;
                ClearOfCockpit(ref ex, ref ey, w, h, 120f, 22f);
                _guideMarker.text = glyph + " " + word + " " + rng;
                _guideMarker.style.left = ex;
                _guideMarker.style.top = ey;
                return;
            }
            // On screen: just above the point, kept clear of the cockpit window.
            float x = v.x * w;
            // Raised 34 px so the word sits above the point, not on it.
            float y = (1f - v.y) * h - 34f;
            ClearOfCockpit(ref x, ref y, w, h, 120f, 22f);
            _guideMarker.text = "▽ " + word + " " + rng;
            _guideMarker.style.left = x;
            _guideMarker.style.top = y;
        }

        /// <summary>The pipper (where your rounds land), pips at ½ and 1½ its time of flight, and the lead mark.</summary>
        private void DrawGunLine(DuelSim sim, Aircraft p, Aircraft e, float range, bool enemyLive, float w, float h)
        {
            float v = p.spec.guns.muzzleVelocity;
            float lead = range / v;                          // time of flight to the intercept
            // Two fixed-point passes: take the time of flight, move both aircraft on by that time,
            // then re-measure the gap. The first guess comes from straight range, which ignores
            // the target's motion, and two passes refine it.
            for (int i = 0; i < 2; i++) lead = (e.pos + e.vel * lead - (p.MuzzlePosition + p.vel * lead)).Length / v;

            bool pipOn = !p.destroyed && _flow.State == FlowState.Duel && sim.planar;
            // The pipper's time of flight is held to what 60 to 320 m of shot would take. At an
            // illustrative 800 m/s that is 0.075 to 0.4 s. With no live target it sits at the 150
            // m time, so the sight never runs off to an absurd distance.
            float gun = enemyLive ? Mathf.Clamp(lead, 60f / v, 320f / v) : 150f / v;
            Vector3 pip = rig.WorldToViewport(GunLine(p, gun));
            Place(_pip, pip, w, h, pipOn);
            _pip.EnableInClassList("hud-pip-assist", p.aimAssistWeight > 0.5f);
            Place(_pipNear, rig.WorldToViewport(GunLine(p, gun * 0.5f)), w, h, pipOn);
            Place(_pipFar, rig.WorldToViewport(GunLine(p, gun * 1.5f)), w, h, pipOn);

            bool leadOn = pipOn && enemyLive && range < 420f;
            Vector3 lv = Vector3.zero;
            if (leadOn) lv = rig.WorldToViewport(AircraftView.ToUnity(e.pos + e.vel * lead));
            Place(_lead, lv, w, h, leadOn);
            // In range with the pip on the mark: say so.
            if (leadOn)
            {
                float dx = (pip.x - lv.x) * w, dy = (pip.y - lv.y) * h;
                // 196 is 14 squared, so "on" means the pip is within 14 panel pixels of the lead
                // mark and the range is under 320. The lead mark itself shows out to 420, so it
                // can appear before it lights.
                _lead.EnableInClassList("hud-lead-on", range < 320f && dx * dx + dy * dy < 196f);
            }
        }

        /// <summary>The cockpit view's picture, shown while it is showing; the
        /// texture is handed over only when it changes.</summary>
        private void UpdateCockpitWindow()
        {
            ApplyCockpitShape();
            CockpitView cv = CockpitView.Instance;
            bool shown = cv != null && cv.Showing && cv.Texture != null;
            _cockpit.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
            // The texture is handed over only when the reference changes, avoiding a new
            // Background every frame.
            if (shown && _cockpitShown != cv.Texture)
            {
                _cockpitShown = cv.Texture;
                _cockpitPicture.style.backgroundImage = Background.FromRenderTexture(cv.Texture);
            }
        }

        /// <summary>
        /// The mist: fades in over the HUD while he is in cloud or mist, and out
        /// once he breaks clear.
        /// </summary>
        private void UpdateMist()
        {
            // Only in active play, so the quiet screens stay clean.
            bool inMist = (_flow.State == FlowState.Duel
                || _flow.State == FlowState.DuelEnd) && _flow.Sim != null
                && (_flow.Sim.player.inCloud || _flow.Sim.player.inMist) && !_flow.Sim.player.destroyed;
            // Unscaled time, so the mist still fades while the game is paused or slowed. At 1.4
            // per second it takes about 0.36 s to reach its 0.5 cap.
            _mistAlpha = Mathf.MoveTowards(_mistAlpha, inMist ? 0.5f : 0f, Time.unscaledDeltaTime * 1.4f);
            _mist.style.opacity = _mistAlpha;
        }

        /// <summary>The fix time the map overlay currently shows, for the self-test.</summary>
        public string MapFixTime => _fixTime == null ? "" : _fixTime.text;
        /// <summary>
        /// Over half slid in counts as shown.
        /// </summary>
        public bool MapShown => _mapShown > 0.5f;
        /// <inheritdoc cref="_mapShown"/>
        public float MapAmount => _mapShown;
        /// <summary>Which picture is down as the overlay — "" until one is loaded.</summary>
        public string MapPictureName => _mapPicture != null ? _mapPicture.name : "";
        public Vector2 MapAircraftMark { get; private set; }
        /// <summary>
        /// A fresh list is built on each read.
        /// </summary>
        public List<string> MapWords => _mapWords.ConvertAll(w => w.Item1.text);
        /// <summary>Where each caption came down, in the overlay's own pixels.</summary>
        public List<Rect> MapWordBoxes => new List<Rect>(_mapWordBoxes);
        /// <summary>How many crosses are down on the map.</summary>
        public int MapCrossCount => _flow == null ? 0 : HolesOn(_flow.Scenery.summerId).Count;
    }
}
