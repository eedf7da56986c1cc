// Stand-in for the Unity engine's Debug log and Logger (plain replacement, see README): lines go to standard output.
using System;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }

    public static partial class Debug
    {
        static readonly Logger s_logger = new Logger();
        public static Logger unityLogger { get { return s_logger; } }

        internal static void Write(LogType type, string message, string stackTrace)
        {
            string prefix = type == LogType.Log ? "" : "[" + type + "] ";
            Console.Out.WriteLine(prefix + message);
            Application.RaiseLog(message, stackTrace ?? "", type);
        }

        /// <summary>
        /// Writes straight out without passing through unityLogger, so logEnabled and filterLogType
        /// never silence Debug.Log, LogWarning or LogError here, unlike Unity, where these calls go
        /// through the logger.
        /// </summary>
        public static void Log(object message) { Write(LogType.Log, Str(message), null); }
        /// <summary>
        /// The context object is dropped here, while Unity uses it to highlight that object from
        /// the console entry.
        /// </summary>
        public static void Log(object message, Object context) { Log(message); }
        public static void LogFormat(string format, params object[] args) { Log(string.Format(format, args)); }
        public static void LogWarning(object message) { Write(LogType.Warning, Str(message), null); }
        public static void LogWarning(object message, Object context) { LogWarning(message); }
        public static void LogError(object message) { Write(LogType.Error, Str(message), null); }
        public static void LogError(object message, Object context) { LogError(message); }
        public static void LogException(Exception exception)
        {
            if (exception == null) return;
            Write(LogType.Exception, exception.GetType().FullName + ": " + exception.Message, exception.StackTrace);
            if (exception.StackTrace != null) Console.Out.WriteLine(exception.StackTrace);
        }
        public static void LogException(Exception exception, Object context) { LogException(exception); }

        internal static string Str(object message) { return message == null ? "Null" : message.ToString(); }
    }

    /// <summary>The engine's logger (Debug.unityLogger): forwards to the Debug log when enabled.</summary>
    public partial class Logger
    {
        public bool logEnabled { get; set; } = true;
        public LogType filterLogType { get; set; } = LogType.Log;

        public bool IsLogTypeAllowed(LogType logType)
        {
            if (!logEnabled) return false;
            if (logType == LogType.Exception) return true;
            return filterLogType == LogType.Exception || logType <= filterLogType;
        }

        public void Log(LogType logType, object message)
        {
            if (IsLogTypeAllowed(logType)) Debug.Write(logType, Debug.Str(message), null);
        }
        public void Log(object message) { Log(LogType.Log, message); }
        public void Log(string tag, object message) { Log(LogType.Log, tag + ": " + Debug.Str(message)); }
        public void LogWarning(string tag, object message) { Log(LogType.Warning, tag + ": " + Debug.Str(message)); }
        public void LogError(string tag, object message) { Log(LogType.Error, tag + ": " + Debug.Str(message)); }
        public void LogException(Exception exception) { if (IsLogTypeAllowed(LogType.Exception)) Debug.LogException(exception); }
        public void LogFormat(LogType logType, string format, params object[] args) { Log(logType, string.Format(format, args)); }
    }
}
