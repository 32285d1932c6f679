// Stand-in for BepInEx.Logging: a named log source that writes each line with its level to stdout.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = 63
    }

    public class ManualLogSource
    {
        // Levels written to stdout; BepInEx's console leaves Debug out by default.
        public static LogLevel ConsoleLevels = LogLevel.All & ~LogLevel.Debug;

        // Every line of every source, whether written to stdout or not (tests listen here).
        public static event Action<ManualLogSource, LogLevel, string> Logged;

        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            string text = data?.ToString();
            Logged?.Invoke(this, level, text);
            if ((level & ConsoleLevels) != 0)
            {
                System.Console.WriteLine($"[{level,-7}:{SourceName,10}] {text}");
            }
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
