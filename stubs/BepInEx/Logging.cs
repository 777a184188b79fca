// Stand-in for BepInEx's logging: log sources that write to the console.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public interface ILogSource : IDisposable { string SourceName { get; } }

    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) => Logger.Write(this, level, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void Dispose() => Logger.Sources.Remove(this);
    }

    public static class Logger
    {
        public static List<ILogSource> Sources { get; } = new List<ILogSource>();
        internal static readonly ManualLogSource ChainloaderLog = CreateLogSource("BepInEx");
        /// <summary>Lowest level written to the console.</summary>
        public static LogLevel ConsoleLevel = LogLevel.All;
        /// <summary>Raised for every line written, so a caller can read what a plugin logged.</summary>
        public static event Action<string, LogLevel, string> LogWritten;
        static readonly object sync = new object();
        public static ManualLogSource CreateLogSource(string name) { var s = new ManualLogSource(name); Sources.Add(s); return s; }
        internal static void Write(ManualLogSource source, LogLevel level, object data)
        {
            string text = data?.ToString() ?? "";
            lock (sync)
            {
                // In BepInEx each line goes to the registered log listeners, which write the
                // console and filter levels themselves. Here the line goes straight to the
                // console, masked by ConsoleLevel.
                if ((ConsoleLevel & level) != 0) Console.WriteLine($"[{level,-7}:{source.SourceName,10}] {text}");
                LogWritten?.Invoke(source.SourceName, level, text);
            }
        }
    }
}
