// Stand-in for UnityEngine.Time (the engine can't be had here): each frame lasts a fixed 1/60 s times
// timeScale, so every run is repeatable; inside FixedUpdate, deltaTime and time are the fixed step's.
namespace UnityEngine
{
    public static class Time
    {
        public static float timeScale { get; set; } = 1.0f;

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static float deltaTime
        {
            get { return EngineHost.s_inFixedStep ? fixedDeltaTime : EngineHost.FrameDeltaTime * timeScale; }
        }

        public static float unscaledDeltaTime
        {
            get { return EngineHost.FrameDeltaTime; }
        }

        public static float time
        {
            get { return (float)(EngineHost.s_inFixedStep ? EngineHost.s_fixedTime : EngineHost.s_time); }
        }

        public static float fixedTime
        {
            get { return (float)EngineHost.s_fixedTime; }
        }

        public static float realtimeSinceStartup
        {
            get { return (float)EngineHost.s_unscaledTime; }
        }
    }
}
