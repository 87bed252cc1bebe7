/*
 * Draws a flattened ellipse for the horizontal plane around the player, turned to the camera's
 * yaw, showing the player's heading, up to two enemy blips and an optional pointer back toward the
 * world origin. Set converts world vectors into scope coordinates through ToFrame and Blip, stores
 * them in fields and requests a repaint. Draw reads only those fields, mapping unit-disc
 * coordinates onto the ellipse with forward pointing up the screen. Distances are square-root
 * scaled and clamped, so the rim stands for FullRange and beyond.
 */
using Barnstormer.Flight;
using UnityEngine;
using UnityEngine.UIElements;

namespace Barnstormer.UI
{
    public sealed class Scanner : VisualElement
    {
        /// <summary>
        /// World-unit ranges: FullRange sits on the rim and InnerRange on the inner ring, which the
        /// square-root scale puts at half the radius.
        /// </summary>
        public const float FullRange = 1600f;
        public const float InnerRange = 400f;
        /// <summary>
        /// Enemy height becomes a vertical stalk of 0.088 px per unit, clamped to 44 px either way.
        /// </summary>
        private const float StalkPerMetre = 0.088f;
        private const float StalkMax = 44f;

        private static readonly Color Cream = new Color(0.953f, 0.914f, 0.824f);
        private static readonly Color Amber = new Color(1f, 0.77f, 0.47f);

        private bool _hasPlayer;
        private bool _hasEnemy;
        private bool _showHome;
        private Vector2 _playerDir;
        private Vector2 _enemyOffset;
        private Vector2 _enemyDir;
        private Vector2 _homeDir;
        private float _enemyHeight;
        private bool _hasEnemy2;
        private Vector2 _enemy2Offset;
        private Vector2 _enemy2Dir;
        private float _enemy2Height;

        public Scanner()
        {
            AddToClassList("hud-scanner");
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        /// <summary>
        /// Rotates the x/z part of v by the yaw and drops y: at yaw 0 it returns (x, z), and at yaw
        /// 90 the vector (0, 0, 1) becomes (-1, 0).
        /// </summary>
        private static Vector2 ToFrame(Vec3 v, float yawDeg)
        {
            float yaw = yawDeg * Mathf.Deg2Rad, s = Mathf.Sin(yaw), c = Mathf.Cos(yaw);
            return new Vector2(v.x * c - v.z * s, v.x * s + v.z * c);
        }

        private static bool Blip(Aircraft player, Aircraft enemy, bool shown, float cameraYawDeg,
            out Vector2 offset, out Vector2 dir, out float height)
        {
            // Outputs get defaults before the early return, so a hidden, missing, destroyed or
            // grounded enemy yields false with zero offset and an upward direction.
            offset = Vector2.zero;
            dir = Vector2.up;
            height = 0f;
            if (!shown || enemy == null || enemy.destroyed || enemy.onGround) return false;
            Vec3 rel = enemy.pos - player.pos;
            Vector2 flat = ToFrame(rel, cameraYawDeg);
            float range = flat.magnitude;
            // Square-root scaling spreads near contacts out: 400 gives 0.5, and 1600 or more gives
            // 1 on the rim. Within 0.5 units the blip sits at the centre, avoiding division by a
            // near-zero range.
            offset = range > 0.5f
                ? (flat / range) * Mathf.Sqrt(Mathf.Min(range, FullRange) / FullRange)
                : Vector2.zero;
            // Positive when the enemy is above the player; Draw turns it into the stalk.
            height = rel.y;
            Vector2 ahead = ToFrame(enemy.Forward, cameraYawDeg);
            // An enemy flying nearly straight up or down has almost no horizontal heading, so its
            // arrow falls back to pointing up.
            dir = ahead.sqrMagnitude > 1e-4f ? ahead.normalized : Vector2.up;
            return true;
        }

        public bool ShowsEnemy => _hasEnemy;

        public bool ShowsSecondEnemy => _hasEnemy2;

        public void Set(Aircraft player, Aircraft enemy, bool enemyShown, bool outsideArena, float cameraYawDeg,
            Aircraft enemy2 = null, bool enemy2Shown = false)
        {
            // A destroyed player only hides the player arrow, and enemies and home are still
            // updated. A null player returns early, so the blip and home fields keep what the
            // previous call stored.
            _hasPlayer = player != null && !player.destroyed;
            if (player == null)
            {
                MarkDirtyRepaint();
                return;
            }
            Vector2 ahead = ToFrame(player.Forward, cameraYawDeg);
            _playerDir = ahead.sqrMagnitude > 1e-4f ? ahead.normalized : Vector2.up;
            _hasEnemy = Blip(player, enemy, enemyShown, cameraYawDeg, out _enemyOffset, out _enemyDir, out _enemyHeight);
            _hasEnemy2 = Blip(player, enemy2, enemy2Shown, cameraYawDeg, out _enemy2Offset, out _enemy2Dir, out _enemy2Height);
            _showHome = outsideArena;
            if (_showHome)
            {
                // Home is the world origin on the x/z plane; within 1 unit of it the pointer
                // defaults to up. _homeDir only changes while outsideArena is true.
                Vector2 home = ToFrame(new Vec3(-player.pos.x, 0f, -player.pos.z), cameraYawDeg);
                _homeDir = home.sqrMagnitude > 1f ? home.normalized : Vector2.up;
            }
            MarkDirtyRepaint();
        }

        private void Draw(MeshGenerationContext ctx)
        {
            Rect rect = contentRect;
            // Skips drawing until layout gives the element a usable size.
            if (rect.width < 10f || rect.height < 10f) return;
            Painter2D p = ctx.painter2D;
            // The ellipse spans 86% of the width and is 0.36 as tall as wide, with its bottom 26
            // px above the content bottom; width 200 gives rx 86 and ry about 31.
            float rx = rect.width * 0.43f;
            float ry = rx * 0.36f;
            Vector2 centre = new Vector2(rect.width * 0.5f, rect.height - ry - 22f - 4f);

            // Maps unit-disc coordinates to pixels, flipping y so ahead goes up the screen.
            Vector2 At(Vector2 unit) => new Vector2(centre.x + unit.x * rx, centre.y - unit.y * ry);

            // Field glass
            Ellipse(p, centre, rx, ry);
            p.fillColor = new Color(0.05f, 0.06f, 0.08f, 0.5f);
            p.Fill();
            p.strokeColor = new Color(Cream.r, Cream.g, Cream.b, 0.9f);
            p.lineWidth = 2.2f;
            p.Stroke();

            // Inner range ring and the ahead mark
            float inner = Mathf.Sqrt(InnerRange / FullRange);
            Ellipse(p, centre, rx * inner, ry * inner);
            p.strokeColor = new Color(Cream.r, Cream.g, Cream.b, 0.45f);
            p.lineWidth = 1.3f;
            p.Stroke();
            p.BeginPath();
            // Short tick inward from the top of the rim, marking straight ahead.
            p.MoveTo(At(new Vector2(0f, 1f)));
            p.LineTo(At(new Vector2(0f, 0.88f)));
            p.strokeColor = new Color(Cream.r, Cream.g, Cream.b, 0.6f);
            p.lineWidth = 1.6f;
            p.Stroke();

            // Home pointer
            if (_showHome)
            {
                // Chevron with its tip just outside the rim at 1.02 and arms at 0.84, offset 0.07
                // to either side.
                Vector2 onto = new Vector2(-_homeDir.y, _homeDir.x) * 0.07f;
                p.strokeColor = new Color(0.91f, 0.38f, 0.27f, 0.95f);
                p.lineWidth = 2.4f;
                p.BeginPath();
                p.MoveTo(At(_homeDir * 0.84f + onto));
                p.LineTo(At(_homeDir * 1.02f));
                p.LineTo(At(_homeDir * 0.84f - onto));
                p.Stroke();
            }

            // The player: a stem showing the aircraft's own ahead
            if (_hasPlayer)
            {
                p.BeginPath();
                // Runs from just past the arrow out to the rim along the player's heading.
                p.MoveTo(At(_playerDir * 0.14f));
                p.LineTo(At(_playerDir));
                p.strokeColor = new Color(Cream.r, Cream.g, Cream.b, 0.55f);
                p.lineWidth = 1.6f;
                p.Stroke();
                Arrow(p, centre, rx, ry, Vector2.zero, _playerDir, 0.17f, Cream, 0f);
            }

            // Enemy aircraft, with their height as a stalk going up or down
            for (int n = 0; n < 2; n++)
            {
                // Pass 0 reads the first enemy's fields and pass 1 the second's.
                if (n == 0 ? !_hasEnemy : !_hasEnemy2) continue;
                Vector2 offset = n == 0 ? _enemyOffset : _enemy2Offset;
                Vector2 dir = n == 0 ? _enemyDir : _enemy2Dir;
                Vector2 at = At(offset);
                // 250 units above gives a 22 px stalk, while 600 would give 52.8 and is clamped to
                // 44. Screen y grows downward, so subtracting draws higher enemies upward, and the
                // arrow is lifted to the stalk's tip.
                float stalk = Mathf.Clamp((n == 0 ? _enemyHeight : _enemy2Height) * StalkPerMetre, -StalkMax, StalkMax);
                p.BeginPath();
                p.Arc(at, 3.2f, Angle.Degrees(0f), Angle.Degrees(360f));
                p.fillColor = new Color(Amber.r, Amber.g, Amber.b, 0.75f);
                p.Fill();
                p.BeginPath();
                p.MoveTo(at);
                p.LineTo(new Vector2(at.x, at.y - stalk));
                p.strokeColor = new Color(Amber.r, Amber.g, Amber.b, 0.95f);
                p.lineWidth = 2.2f;
                p.Stroke();
                Arrow(p, centre, rx, ry, offset, dir, 0.16f, Amber, stalk);
            }
        }

        private static void Ellipse(Painter2D p, Vector2 c, float rx, float ry)
        {
            p.BeginPath();
            const int Steps = 56;
            // Samples 57 points, the last repeating the first, then closes the path.
            for (int i = 0; i <= Steps; i++)
            {
                float a = i * Mathf.PI * 2f / Steps;
                Vector2 pt = new Vector2(c.x + Mathf.Cos(a) * rx, c.y + Mathf.Sin(a) * ry);
                if (i == 0) p.MoveTo(pt); else p.LineTo(pt);
            }
            p.ClosePath();
        }

        /// <summary>
        /// Dart-shaped arrow with its tip at size along dir, back corners 0.7 size behind and 0.55
        /// size to each side, and a notch 0.3 behind. Sizes are unit-disc fractions mapped like At,
        /// so the arrow is squashed like the ellipse, and lift raises it by that many pixels.
        /// </summary>
        private static void Arrow(Painter2D p, Vector2 c, float rx, float ry,
            Vector2 at, Vector2 dir, float size, Color colour, float lift)
        {
            Vector2 P(Vector2 u) => new Vector2(c.x + u.x * rx, c.y - u.y * ry - lift);
            Vector2 side = new Vector2(-dir.y, dir.x);
            p.BeginPath();
            p.MoveTo(P(at + dir * size));
            p.LineTo(P(at - dir * size * 0.7f + side * size * 0.55f));
            p.LineTo(P(at - dir * size * 0.3f));
            p.LineTo(P(at - dir * size * 0.7f - side * size * 0.55f));
            p.ClosePath();
            p.fillColor = colour;
            p.Fill();
            p.strokeColor = new Color(0.05f, 0.05f, 0.06f, 0.8f);
            p.lineWidth = 1f;
            p.Stroke();
        }
    }
}
