// Stand-in for UnityEngine's Time, Application, Screen and Debug (UnityEngine.CoreModule). Time only moves when
// the host steps a frame (StandIn.Host.Frame); Application.persistentDataPath is set by the host side.
using System;

namespace UnityEngine
{
    public static partial class Time
    {
        public static int frameCount { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static double timeAsDouble { get; internal set; }
        public static double unscaledTimeAsDouble { get; internal set; }
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        public static double realtimeSinceStartupAsDouble { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;

        internal static void Advance(float seconds)
        {
            frameCount++;
            unscaledDeltaTime = seconds; deltaTime = seconds * timeScale;
            unscaledTimeAsDouble += seconds; unscaledTime = (float)unscaledTimeAsDouble;
            timeAsDouble += deltaTime; time = (float)timeAsDouble;
            realtimeSinceStartupAsDouble += seconds;
        }
    }

    public static partial class Application
    {
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "StandIn", "persistent");
        public static string dataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "StandIn", "Nivalis_Data");
        public static bool isPlaying => true;
        public static bool isFocused { get; set; } = true;
        public static string unityVersion { get; set; } = "stand-in";
        public static int targetFrameRate { get; set; } = -1;
        public static event Action quitting;
        internal static void RaiseQuitting() => quitting?.Invoke();
    }

    public static partial class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static partial class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void Log(object message, Object context) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
        public static void LogException(Exception exception, Object context) => LogException(exception);
    }
}
