// Stand-in for UnityEngine.Application, Debug, PlayerPrefs, Screen, SystemInfo, Cursor and GUIUtility:
// a text-mode device. PlayerPrefs are held in memory and saved to a file under persistentDataPath.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace UnityEngine
{
    public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }
    public enum ScreenOrientation { LandscapeLeft = 3 }
    public enum CursorLockMode { Locked = 1 }

    public static partial class Application
    {
        static string s_data, s_persistent;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action<bool> focusChanged;
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        /// <summary>Set when Application.Quit was called (the start ends its loop).</summary>
        public static bool QuitRequested { get; private set; }

        public static bool isPlaying => true;
        public static bool isBatchMode { get; set; }
        public static bool isMobilePlatform { get; set; }
        public static bool runInBackground { get; set; } = true;
        public static string version { get; set; } = "1.0.0";

        /// <summary>The project's Assets folder: $GAME_ASSETS, else the nearest Assets folder above the program.</summary>
        public static string dataPath
        {
            get
            {
                if (s_data != null) return s_data;
                var env = Environment.GetEnvironmentVariable("GAME_ASSETS");
                if (!string.IsNullOrEmpty(env)) return s_data = env;
                foreach (var start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
                    for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                        if (Directory.Exists(Path.Combine(d.FullName, "Assets")) && Directory.Exists(Path.Combine(d.FullName, "src")))
                            return s_data = Path.Combine(d.FullName, "Assets");
                return s_data = Path.Combine(Directory.GetCurrentDirectory(), "Assets");
            }
            set => s_data = value;
        }
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        /// <summary>$GAME_PERSISTENT_DATA, else a folder under the user's local data.</summary>
        public static string persistentDataPath
        {
            get
            {
                if (s_persistent != null) return s_persistent;
                var env = Environment.GetEnvironmentVariable("GAME_PERSISTENT_DATA");
                s_persistent = !string.IsNullOrEmpty(env) ? env : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "game-player");
                Directory.CreateDirectory(s_persistent);
                return s_persistent;
            }
            set { s_persistent = value; Directory.CreateDirectory(value); }
        }

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null && wantsToQuit.GetInvocationList().Cast<Func<bool>>().Any(f => !f())) return;
            QuitRequested = true;
            quitting?.Invoke();
            PlayerPrefs.Save();
        }
        internal static void RaiseLog(string msg, string stack, LogType type) { logMessageReceived?.Invoke(msg, stack, type); }
    }

    public static partial class Debug
    {
        /// <summary>Where log lines go (the start prints them; tests may capture them).</summary>
        public static Action<LogType, string> LogHandler = (t, m) => Console.WriteLine(t == LogType.Log ? m : $"[{t}] {m}");
        static void Write(LogType t, object message, Object context = null)
        {
            var msg = message?.ToString() ?? "Null";
            LogHandler?.Invoke(t, msg);
            // The stack trace is always empty and the context object goes unused here, while Unity
            // passes a stack trace to logMessageReceived.
            Application.RaiseLog(msg, "", t);
        }
        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message, context);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, context);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message, context);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception, context);
    }

    public static partial class PlayerPrefs
    {
        static Dictionary<string, object> s_values;
        static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");
        static Dictionary<string, object> Values
        {
            get
            {
                if (s_values != null) return s_values;
                s_values = new Dictionary<string, object>();
                try
                {
                    if (File.Exists(FilePath))
                        foreach (var kv in JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath)))
                            s_values[kv.Key] = kv.Value is long l ? (object)(int)l : kv.Value is double d ? (object)(float)d : kv.Value;
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs file unreadable: " + e.Message); }
                return s_values;
            }
        }
        public static void SetInt(string key, int value) => Values[key] = value;
        public static void SetFloat(string key, float value) => Values[key] = value;
        public static void SetString(string key, string value) => Values[key] = value ?? "";
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) => Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);
        public static void Save()
        {
            // This stub keeps all prefs in one JSON file; Unity stores them in a way specific to
            // each platform, for example in the registry on Windows.
            try { File.WriteAllText(FilePath, JsonConvert.SerializeObject(Values, Formatting.Indented)); }
            catch (Exception e) { Debug.LogWarning("PlayerPrefs save failed: " + e.Message); }
        }
        /// <summary>Forgets the in-memory values so the next read loads the file again (tests start clean with a fresh data folder).</summary>
        internal static void ResetInMemory() => s_values = null;
    }

    public static partial class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static Rect safeArea { get; set; } = new Rect(0, 0, 1920, 1080);
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        /// <summary>
        /// Only the stored width and height change: fullscreen is ignored, no window changes, and
        /// safeArea keeps its old size, unlike Unity.
        /// </summary>
        public static void SetResolution(int w, int h, bool full) { width = w; height = h; }
    }

    public static partial class SystemInfo
    {
        /// <summary>
        /// This stub returns a fixed value, while Unity reports the device's system memory in
        /// megabytes.
        /// </summary>
        public static int systemMemorySize => 24000;
        public static int processorCount => Environment.ProcessorCount;
    }

    public static partial class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }

    public partial class GUIUtility
    {
        /// <summary>
        /// This stub keeps the text only in memory, while Unity reads and writes the system
        /// clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }
}
