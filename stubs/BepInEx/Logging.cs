// Stand-in for the BepInEx loader's logging (plain replacement, see README): log sources write to the console and to Logger.Lines.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    /// <summary>A named log source; every line goes through Logger.</summary>
    public partial class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName ?? "";
        }

        public void Log(LogLevel level, object data) { Logger.Write(level, SourceName, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
    }

    /// <summary>The loader's log hub: prints "[Level  : Source] message" and keeps every line.</summary>
    public static class Logger
    {
        /// <summary>Every line logged so far, in order. Lock on it to read while others log.</summary>
        public static readonly List<string> Lines = new List<string>();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            return new ManualLogSource(sourceName);
        }

        /// <summary>Formats one line, writes it to Console.Out and appends it to Lines.</summary>
        public static void Write(LogLevel level, string source, object data)
        {
            string line = "[" + LevelName(level).PadRight(7) + ": " + source + "] " + (data == null ? "" : data.ToString());
            lock (Lines)
            {
                Lines.Add(line);
                Console.Out.WriteLine(line);
            }
        }

        /// <summary>Snapshot of Lines, safe to call from any thread.</summary>
        public static string[] Snapshot()
        {
            lock (Lines) return Lines.ToArray();
        }

        private static string LevelName(LogLevel level)
        {
            if ((level & LogLevel.Fatal) != 0) return "Fatal";
            if ((level & LogLevel.Error) != 0) return "Error";
            if ((level & LogLevel.Warning) != 0) return "Warning";
            if ((level & LogLevel.Message) != 0) return "Message";
            if ((level & LogLevel.Info) != 0) return "Info";
            if ((level & LogLevel.Debug) != 0) return "Debug";
            return level.ToString();
        }
    }
}
