// Stand-in for the Unity engine: Time, Debug, Application, PlayerPrefs (kept in a file) and scenes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// The game clock moves only when Advance runs, by frameStep per frame (scaled by
        /// timeScale), so time and deltaTime follow the frame count and not the real elapsed time
        /// that Unity's clock follows.
        /// </summary>
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static double unscaledTimeAsDouble => unscaledTime;
        public static float deltaTime => frameStep * timeScale;
        public static float unscaledDeltaTime => frameStep;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => time;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
        /// <summary>Seconds one frame advances the game clock (the frame driver's fixed step).</summary>
        public static float frameStep = 0.02f;
        internal static void Advance() { frameCount++; time += frameStep * timeScale; unscaledTime += frameStep; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public interface ILogHandler { void LogFormat(LogType logType, Object context, string format, params object[] args); void LogException(Exception exception, Object context); }
    public interface ILogger : ILogHandler { bool logEnabled { get; set; } void Log(object message); }
    sealed class ConsoleLogger : ILogger
    {
        public bool logEnabled { get; set; } = true;
        public void Log(object message) => Debug.Log(message);
        public void LogFormat(LogType t, Object c, string f, params object[] a) => Debug.Write(t, string.Format(f, a));
        public void LogException(Exception e, Object c) => Debug.LogException(e);
    }

    public static class Debug
    {
        internal static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            Console.WriteLine("[Unity:" + type + "] " + text);
            Application.Raise(text, type);
        }
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception e) => Write(LogType.Exception, e);
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }
    public enum SystemLanguage { English = 10, French = 14, German = 15, Spanish = 34, Russian = 30, Japanese = 22, Chinese = 6, ChineseSimplified = 40, Portuguese = 28, Polish = 27, Italian = 21, Korean = 23, Unknown = 42 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        /// <summary>
        /// Listeners get an empty stack trace here, whereas Unity passes the stack trace of the
        /// logged message.
        /// </summary>
        internal static void Raise(string text, LogType type) { logMessageReceived?.Invoke(text, "", type); logMessageReceivedThreaded?.Invoke(text, "", type); }

        /// <summary>The folder the game keeps its data in; host/ and tests point it at a folder of their own.</summary>
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "unity-standin");
        public static string dataPath { get; set; } = Path.Combine(Path.GetTempPath(), "unity-standin", "Game_Data");
        public static string version { get; set; } = "1.0";
        public static bool isFocused => true;
        /// <summary>The build's platform: this machine's, unless a caller (host/) sets it.</summary>
        public static RuntimePlatform platform { get; set; } = Environment.OSVersion.Platform == PlatformID.Win32NT ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
        /// <summary>URLs the game asked the system to open (nothing is opened here).</summary>
        public static readonly List<string> OpenedUrls = new List<string>();
        public static void OpenURL(string url) { OpenedUrls.Add(url); Debug.Log("OpenURL " + url); }
        public static void Quit() => Quit(0);
        /// <summary>
        /// Nothing ends the process here: only the wantsToQuit veto, quitting and OnApplicationQuit
        /// messages run, whereas a Unity player shuts the application down.
        /// </summary>
        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null && wantsToQuit.GetInvocationList().Any(d => !((Func<bool>)d)())) return;
            quitting?.Invoke();
            foreach (GameObject g in Object.FindObjectsOfType<GameObject>()) g.SendMessage("OnApplicationQuit", null, SendMessageOptions.DontRequireReceiver);
        }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;
        static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.txt");
        static Dictionary<string, string> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, string>();
                if (File.Exists(FilePath))
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        int i = line.IndexOf('=');
                        if (i > 0) values[Uri.UnescapeDataString(line.Substring(0, i))] = Uri.UnescapeDataString(line.Substring(i + 1));
                    }
                return values;
            }
        }
        /// <summary>Forgets what is in memory so the next read comes from the file (a new game start).</summary>
        public static void Reload() => values = null;
        /// <summary>
        /// Every set writes the whole file at once, whereas Unity keeps changes in memory until
        /// Save is called or the application quits.
        /// </summary>
        public static void SetInt(string key, int value) { Values[key] = value.ToString(CultureInfo.InvariantCulture); Save(); }
        public static void SetString(string key, string value) { Values[key] = value ?? ""; Save(); }
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out string v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int r) ? r : defaultValue;
        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out string v) ? v : defaultValue;
        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllLines(FilePath, Values.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal int handle;
        public string name { get; internal set; }
        public bool IsValid() => handle != 0;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public bool Equals(Scene o) => handle == o.handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        static Scene active = new Scene { handle = 1, name = "PreGen" };
        static int next = 2;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => active;
        /// <summary>Loads a scene: objects of the old one are destroyed (but for DontDestroyOnLoad ones, kept here), the new one is empty.</summary>
        public static void LoadScene(string name) => LoadScene(name, LoadSceneMode.Single);
        /// <summary>
        /// Build indexes map to fixed names: 0 gives "PreGen" and any other n gives "Scene" plus n,
        /// whereas Unity looks the scene up in the build settings.
        /// </summary>
        public static void LoadScene(int index) => LoadScene(index == 0 ? "PreGen" : "Scene" + index, LoadSceneMode.Single);
        /// <summary>
        /// The switch happens at once inside the call, whereas Unity finishes it during the next
        /// frame; Additive mode still replaces the active scene and raises sceneUnloaded for the
        /// old one, which Unity's additive loads do not do.
        /// </summary>
        public static void LoadScene(string name, LoadSceneMode mode)
        {
            Scene old = active;
            active = new Scene { handle = next++, name = name };
            sceneUnloaded?.Invoke(old);
            activeSceneChanged?.Invoke(old, active);
            sceneLoaded?.Invoke(active, mode);
        }
    }
}
