// Stand-in for UnityEngine.Debug (the engine can't be had here): log messages go to
// Application.logMessageReceived, from any thread.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        private static readonly object s_lock = new object();

        public static bool isDebugBuild
        {
            // Always true in this stub, whereas Unity gives false in a player built without the
            // development build option.
            get { return true; }
        }

        public static void Log(object message)
        {
            Send(message, LogType.Log);
        }

        public static void LogWarning(object message)
        {
            Send(message, LogType.Warning);
        }

        public static void LogError(object message)
        {
            Send(message, LogType.Error);
        }

        public static void LogException(Exception exception)
        {
            lock (s_lock)
                Application.SendLog(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? string.Empty, LogType.Exception);
        }

        private static void Send(object message, LogType type)
        {
            lock (s_lock)
                Application.SendLog(message != null ? message.ToString() : "Null", string.Empty, type);
        }
    }
}
