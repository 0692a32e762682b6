// Stand-in for UnityEngine.Application (the engine can't be had here): the data folders, the log
// event the host prints, the streaming assets folder, and OpenURL, which only logs the address.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        internal static void SendLog(string condition, string stackTrace, LogType type)
        {
            LogCallback callback = logMessageReceived;
            if (callback != null)
                callback(condition, stackTrace, type);
        }

        // A folder under the user's data folder, moved by the environment variable PERSISTENT_DATA_PATH.
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Game");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        // StreamingAssets/ at the root of the repository, the folder that holds Game.csproj above the
        // running program.
        public static string streamingAssetsPath
        {
            get
            {
                DirectoryInfo folder = new DirectoryInfo(AppContext.BaseDirectory);
                while (folder != null && !File.Exists(Path.Combine(folder.FullName, "Game.csproj")))
                    folder = folder.Parent;
                return Path.Combine(folder != null ? folder.FullName : Directory.GetCurrentDirectory(), "StreamingAssets");
            }
        }

        public static void OpenURL(string url)
        {
            Debug.Log("OpenURL: " + url);
        }
    }
}
