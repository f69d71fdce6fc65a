// Stand-in for Unity's Time and Debug, written for Saga; not the real library.
// Nothing ticks by itself: the host (or a test) sets these values each frame.
using System;

namespace UnityEngine
{
    public static class Time
    {
        static float now;

        /// <summary>Setting it also destroys the objects whose timed Destroy fell due.</summary>
        public static float time
        {
            get => now;
            set
            {
                now = value;
                Object.DestroyDue(value);
            }
        }

        public static float deltaTime { get; set; } = 0.02f;
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; set; }
    }

    public static class Debug
    {
        public static void LogException(Exception exception) => Console.Out.WriteLine("Exception: " + exception);
    }
}
