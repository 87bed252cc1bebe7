/*
 * Turns a weather id into a bundle of sky, sun, fog, grade and precipitation settings. The fixed
 * looks are shared static instances, and ById maps an id to one of them, falling back to Clear for
 * any unknown id. For returns that shared instance as is in the plain case. Otherwise it builds a
 * modified clone for winter and/or a mist layer and caches it by a string key, so repeated calls
 * with the same rounded arguments get the same object.
 */
using System.Collections.Generic;
using UnityEngine;

// Named looks by weather id: each one bundles the sky's tuning, the wetness, the sun,
// the atmosphere and the grade into something that reads as a single kind of day
// rather than a pile of numbers.

namespace Barnstormer.Game
{
    /// <summary>
    /// The whole-sky tuning for one weather id.
    /// </summary>
    public sealed class WeatherLook
    {
        /// <summary>
        /// Also names the look inside For's cache key, so a variant made from the Clear fallback is
        /// keyed as clear.
        /// </summary>
        public string id = "clear";

        public bool clouds = true;
        public string cloudMap = "clear";
        public float cloudBase = WorldLayout.CloudBase, cloudRange = WorldLayout.CloudRange;
        public float density = 0.9f;
        public float shapeFactor = 0.6f, erosionFactor = 1f;
        public float cloudAmbient = 1f;
        public Color groundTint = new Color(0.6f, 0.56f, 0.52f);

        public float sunStart = 10f, sunEnd = 8.6f, exposure = 12f;
        public float sunDimmer = 1f, exposureOffset = 0f;
        public float sunAzimuthLeft = 75f;

        /// <summary>
        /// fogBase defaults to 0 unless a look or For's mist layer sets it.
        /// </summary>
        public float fogMeanFreePath = 26000, fogBase, fogTop = 1400f;
        public Color fogTint = new Color(1f, 0.93f, 0.86f);

        public float saturation = 7f, contrast = 9f;
        public Color filter = Color.white;

        /// <summary>
        /// All default to 0. WeatherEffects multiplies rain by 3200 and snow by 2200 particles per
        /// second, so rain = 1 emits 3200 streaks a second while the flow is in a duel or briefing
        /// state.
        /// </summary>
        public float rain, snow, windNoise;
        public bool winter = false;         // the settled-snow ground grade
        public bool lightning;

        /// <summary>
        /// MemberwiseClone is a shallow copy, but every field here is a value type or an immutable
        /// string, so editing the clone never touches the source look.
        /// </summary>
        public WeatherLook Clone() => (WeatherLook)MemberwiseClone();
    }

    public static class WeatherLooks
    {
        /// <summary>
        /// The plain defaults, and what ById returns for any id it doesn't match.
        /// </summary>
        public static readonly WeatherLook Clear = new WeatherLook();

        public static readonly WeatherLook Overcast = new WeatherLook
        {
            id = "overcast",
            cloudMap = "overcast",
            cloudBase = 1900, cloudRange = 500,
            density = 1.0f, shapeFactor = 0.25f, erosionFactor = 0.35f,
            // Sun high and weak: a flat ceiling.
            sunStart = 35, sunEnd = 33, exposure = 12, sunDimmer = 0.12f, exposureOffset = -1.7f,
            fogMeanFreePath = 8000, fogTop = 2600,
            fogTint = new Color(0.7f, 0.82f, 1f),
            saturation = -28, contrast = 4f,
            filter = new Color(0.86f, 0.95f, 1.12f),
            windNoise = 0.5f,
            cloudAmbient = 0.8f,
            groundTint = new Color(0.42f, 0.46f, 0.52f),
        };

        public static readonly WeatherLook Rain = new WeatherLook
        {
            id = "rain",
            cloudMap = "rain",
            cloudBase = 1400, cloudRange = 800,
            density = 1.0f, shapeFactor = 0.2f, erosionFactor = 0.3f,
            sunStart = 30f, sunEnd = 28f, exposure = 12f, sunDimmer = 0.05f, exposureOffset = -3f,
            cloudAmbient = 0.6f,
            groundTint = new Color(0.3f, 0.34f, 0.42f),
            fogMeanFreePath = 1300f, fogTop = 4000f,
            fogTint = new Color(0.7f, 0.77f, 0.88f),
            saturation = -38, contrast = 2f,
            filter = new Color(0.9f, 0.96f, 1.06f),
            rain = 1, windNoise = 0.6f,
        };

        public static readonly WeatherLook Mist = new WeatherLook
        {
            id = "mist",
            clouds = false,
            sunStart = 12, sunEnd = 15, exposure = 12.2f,
            sunAzimuthLeft = -55,
            fogMeanFreePath = 260, fogBase = 170, fogTop = 300,
            fogTint = new Color(0.85f, 0.95f, 1.15f), saturation = 0f, contrast = 7f,
        };

        public static readonly WeatherLook Storm = new WeatherLook
        {
            id = "storm",
            cloudMap = "storm",
            cloudBase = 900, cloudRange = 2100,
            density = 1.0f, shapeFactor = 0.35f, erosionFactor = 0.6f,
            sunStart = 30f, sunEnd = 28f, exposure = 12f, sunDimmer = 0.05f, exposureOffset = -3.4f,
            cloudAmbient = 0.45f,
            groundTint = new Color(0.24f, 0.28f, 0.38f),
            fogMeanFreePath = 3400, fogTop = 5000,
            fogTint = new Color(0.5f, 0.62f, 0.88f), saturation = -34, contrast = 12f,
            filter = new Color(0.78f, 0.9f, 1.15f),
            lightning = true, windNoise = 1f,
        };

        /// <summary>
        /// Variant cache filled by For. Entries are never removed here, and each one is shared by
        /// every caller that asks for the same key.
        /// </summary>
        static readonly Dictionary<string, WeatherLook> Made = new Dictionary<string, WeatherLook>();

        /// <summary>
        /// The look for a weather id, adjusted for winter (rain turns to snow, the
        /// ground goes white, the grade cools) and, when mistTop is given, a mist
        /// layer around that height less the lift. Variants are cached by key.
        /// </summary>
        public static WeatherLook For(string id, bool winter, float mistTop = -1f, float lift = 0f)
        {
            var look = ById(id);
            // The unmodified case skips the cache and hands back the shared static look, not a
            // copy.
            if (!winter && mistTop < 0)
                return look;
            // mistTop and lift are rounded to whole metres in the key, so mistTop 200.3 and 199.6
            // share one variant whose fog band comes from whichever call built it first.
            string key = $"{look.id}/{winter}/{Mathf.RoundToInt(mistTop)}/{Mathf.RoundToInt(lift)}";
            if (Made.TryGetValue(key, out var made))
                return made;
            var l = look.Clone();
            // Winter turns rain into snow. For the rain look this gives snow 1 and rain 0,
            // saturation -38 - 12 - 8 = -58, and exposureOffset -3 - 0.9 = -3.9.
            if (winter)
            {
                l.winter = true;
                l.groundTint = new Color(0.8f, 0.84f, 0.92f);
                l.saturation -= 12f;
                l.snow = l.rain;
                l.rain = 0f;
                if (l.snow > 0)
                {
                    // Falling snow: a little darker, a whiter haze, less colour.
                    l.exposureOffset -= 0.9f;
                    l.fogTint = new Color(1.25f, 1.28f, 1.34f);
                    l.filter = new Color(0.98f, 1f, 1.04f);
                    l.saturation -= 8f;
                }
                else if (l.sunDimmer < 0.5)
                {
                    // Dim-sun looks that end up with no snow get only a slightly brighter, bluer
                    // haze. Overcast (sunDimmer 0.12) and storm (rain 0) land here.
                    l.fogTint = new Color(l.fogTint.r * 1.05f, l.fogTint.g * 1.05f, l.fogTint.b * 1.08f);
                }
                else
                {
                    // Sun still up: snow lifts the ground and the highlights.
                    l.exposureOffset += 0.55f;
                    // Reached by clear and mist, whose sunDimmer is 1.
                    l.fogTint = new Color(l.fogTint.r * 0.94f, l.fogTint.g * 0.98f, l.fogTint.b * 1.06f);
                    l.filter = new Color(l.filter.r * 0.98f, l.filter.g, l.filter.b * 1.04f);
                }
            }
            if (mistTop >= 0)
            {
                // Example: mistTop 200 and lift 20 give a fog band from 135 to 230 with a 320 mean
                // free path, far thicker than clear's 26000.
                l.fogBase = mistTop - 45f - lift;
                l.fogTop = mistTop + 50f - lift;
                l.fogMeanFreePath = 320f;
            }
            Made[key] = l;
            return l;
        }

        public static WeatherLook ById(string id)
        {
            switch (id)
            {
                case "overcast": return Overcast;
                case "rain": return Rain;
                case "mist": return Mist;
                case "storm": return Storm;
                default: return Clear;
            }
        }
    }
}
