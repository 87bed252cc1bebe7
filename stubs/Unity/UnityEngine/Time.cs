// Stands in for Unity's Time: game (scaled) and real (unscaled) clocks advanced by Engine.Frame.
namespace UnityEngine
{
    public static class Time
    {
        internal static double gameTime, realTime, fixedClock;
        internal static float frameDelta, realDelta;
        internal static bool inFixedStep;

        public static float time => inFixedStep ? (float)fixedClock : (float)gameTime;
        public static float deltaTime => inFixedStep ? fixedDeltaTime : frameDelta;
        public static float fixedTime => (float)fixedClock;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime => (float)realTime;
        public static float unscaledDeltaTime => realDelta;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }

        internal static void Reset()
        {
            gameTime = realTime = fixedClock = 0;
            frameDelta = realDelta = 0f;
            inFixedStep = false;
            fixedDeltaTime = 0.02f;
            timeScale = 1f;
            frameCount = 0;
        }
    }
}
