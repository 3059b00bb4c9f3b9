// Stand-in for UnityEngine.Application, Screen, Resolution, SystemInfo and QualitySettings: real data folders, a fixed screen, Quit as a flag.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        // GAME_PERSISTENT_DATA_PATH if set, else a folder under the user's home; created if missing.
        public static string persistentDataPath =>
            Folder("GAME_PERSISTENT_DATA_PATH", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".game_data"));
        // GAME_STREAMING_ASSETS_PATH if set, else a folder beside the program.
        public static string streamingAssetsPath => Folder("GAME_STREAMING_ASSETS_PATH", Path.Combine(AppContext.BaseDirectory, "StreamingAssets"));
        /// <summary>
        /// Always true in this stub, where Unity gives false in the editor outside play mode.
        /// </summary>
        public static bool isPlaying => true;
        public static bool runInBackground { get; set; }

        static string Folder(string variable, string fallback)
        {
            var path = Environment.GetEnvironmentVariable(variable);
            if (string.IsNullOrEmpty(path)) path = fallback;
            Directory.CreateDirectory(path);
            return path;
        }

        // The host reads StandIn.quitRequested; OnApplicationQuit is sent at the end of the frame.
        public static void Quit() => Engine.quitting = true;
        /// <summary>
        /// Only logs the URL, unlike Unity, which opens it.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);
    }

    public struct Resolution
    {
        public int width, height, refreshRate;
        public override string ToString() => width + " x " + height + " @ " + refreshRate + "Hz";
    }

    public static class Screen
    {
        static readonly Resolution s_Desktop = new Resolution { width = 1920, height = 1080, refreshRate = 60 };
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static bool fullScreen { get; set; }
        public static Resolution currentResolution => s_Desktop;
        public static Resolution[] resolutions => new[] { new Resolution { width = 1280, height = 720, refreshRate = 60 }, s_Desktop };

        public static void SetResolution(int width, int height, bool fullscreen, int preferredRefreshRate)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }

        internal static void Reset() => SetResolution(1920, 1080, false, 60);
    }

    public static class SystemInfo
    {
        /// <summary>
        /// A fixed string, unlike Unity, which gives an identifier per device.
        /// </summary>
        public static string deviceUniqueIdentifier => "standin-device";
        public static int maxTextureSize => 16384;
        /// <summary>
        /// Always true, unlike Unity, which asks the graphics device.
        /// </summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }

    public static class QualitySettings
    {
        static int s_Level = 5;
        public static string[] names => new[] { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        public static int vSyncCount { get; set; } = 1;
        public static int GetQualityLevel() => s_Level;
        public static void SetQualityLevel(int index) => s_Level = Math.Clamp(index, 0, names.Length - 1);
    }
}
