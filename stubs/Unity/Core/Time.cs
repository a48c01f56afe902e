// Stand-in for UnityEngine.Time, advanced by the shared player loop.
namespace UnityEngine
{
    public static partial class Time
    {
        // Kept in double and read out as float, as Unity does: float sums of 1/60 drift once a run passes ~1000 s.
        internal static double s_time, s_unscaled, s_fixedTime, s_fixedUnscaled, s_levelLoad;
        internal static float s_dt, s_udt;
        internal static bool s_inFixed;
        static float s_timeScale = 1f;
        static int s_frame;
        static double s_realOffset;

        public static float time => (float)timeAsDouble;
        public static double timeAsDouble => s_inFixed ? s_fixedTime : s_time;
        public static float unscaledTime => (float)s_unscaled;
        public static double unscaledTimeAsDouble => s_unscaled;
        public static float deltaTime => s_inFixed ? fixedDeltaTime : s_dt;
        public static float unscaledDeltaTime => s_udt;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => (float)s_fixedTime;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale { get => s_timeScale; set => s_timeScale = Mathf.Max(0f, value); }
        public static int frameCount => s_frame;
        public static float timeSinceLevelLoad => (float)timeSinceLevelLoadAsDouble;
        public static double timeSinceLevelLoadAsDouble => s_time - s_levelLoad;
        /// <summary>Loop time (unscaled) plus the real seconds that passed since the frame began, as a wall clock would.</summary>
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        public static double realtimeSinceStartupAsDouble => s_unscaled + s_realOffset;

        internal static void BeginFrame(float dt)
        {
            s_frame++;
            s_udt = dt;
            s_unscaled += dt;
            s_dt = Mathf.Min(dt, maximumDeltaTime) * s_timeScale;
            s_time += s_dt;
        }
        internal static void EndFrame() { }
        internal static void BeginFixed() { s_inFixed = true; s_fixedTime += fixedDeltaTime; s_fixedUnscaled += fixedDeltaTime; }
        internal static void EndFixed() { s_inFixed = false; }
        internal static void LevelLoaded() { s_levelLoad = s_time; }
        // The clocks run on across a reset, as a process's clocks do: statics that remember a time stay valid.
        // The fresh engine starts as at launch: the fixed clock in step with the frame clock (it trails it, so
        // this only moves it on) and the empty scene counted as just loaded.
        internal static void Reset()
        {
            s_dt = s_udt = 0; s_timeScale = 1f; s_inFixed = false;
            fixedDeltaTime = 0.02f;
            s_fixedTime = System.Math.Max(s_fixedTime, s_time); s_levelLoad = s_time;
        }
    }
}
