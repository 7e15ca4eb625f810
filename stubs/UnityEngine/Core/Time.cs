// Stand-in for UnityEngine.Time (not Unity's code): a simulated clock advanced by the frame runner, 1/30 s per frame.
namespace UnityEngine
{
    public static class Time
    {
        static float s_TimeScale = 1f;

        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => unscaledTime;

        // Called once at the start of each frame.
        internal static void Advance(float frameTime)
        {
            frameCount++;
            unscaledDeltaTime = frameTime;
            unscaledTime += frameTime;
            deltaTime = frameTime * s_TimeScale;
            time += deltaTime;
        }
    }
}
