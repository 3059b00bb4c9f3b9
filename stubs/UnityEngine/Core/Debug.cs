// Stand-in for UnityEngine.Debug and UnityEngine.Assertions.Assert: the log goes to standard output; nothing is drawn.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.Out.WriteLine(message ?? "Null");
        public static void LogWarning(object message) => Console.Out.WriteLine("Warning: " + (message ?? "Null"));
        public static void LogError(object message) => Console.Out.WriteLine("Error: " + (message ?? "Null"));
        // Logged and kept for the host and tests (StandIn.exceptions); the frame goes on.
        public static void LogException(Exception exception)
        {
            StandIn.exceptions.Add(exception);
            Console.Out.WriteLine("Exception: " + exception);
        }
        public static void Assert(bool condition) { if (!condition) LogError("Assertion failed"); }
    }
}

namespace UnityEngine.Assertions
{
    public static class Assert
    {
        public static void IsTrue(bool condition) { if (!condition) Debug.LogError("Assertion failed. Value was False"); }
    }
}
