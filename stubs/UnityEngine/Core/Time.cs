// Stand-in for UnityEngine.Time: deterministic, every frame advances by a fixed step of 1/60 s (game time scaled by timeScale).
namespace UnityEngine
{
    public static class Time
    {
        internal const double Step = 1.0 / 60.0;
        internal const double Epsilon = 1e-9; // waits end on the frame whose summed steps reach them
        internal static double s_Time, s_Realtime;
        static float s_TimeScale = 1f;

        public static float time => (float)s_Time;
        public static float deltaTime => (float)Step * s_TimeScale;
        public static float unscaledDeltaTime => (float)Step;
        public static float realtimeSinceStartup => (float)s_Realtime;
        public static int frameCount { get; private set; }
        public static float timeScale { get => s_TimeScale; set => s_TimeScale = value; }

        internal static void Advance()
        {
            frameCount++;
            s_Realtime += Step;
            s_Time += Step * s_TimeScale;
        }

        internal static void Reset()
        {
            frameCount = 0;
            s_Time = s_Realtime = 0;
            s_TimeScale = 1f;
        }
    }
}
