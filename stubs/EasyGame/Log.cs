// Stand-in for the EasyGame framework: logging to standard output, JSON and small helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace EasyGame
{
    public enum LogLevel { DEBUG, INFO, WARNING, ERROR, FATAL }

    public static class Log
    {
        private static readonly HashSet<LogLevel> _disabled = new HashSet<LogLevel> { LogLevel.DEBUG };

        public static void Enable(LogLevel level) { lock (_disabled) _disabled.Remove(level); }
        public static void Disable(LogLevel level) { lock (_disabled) _disabled.Add(level); }

        private static string Text(string format, object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }

        private static void Write(LogLevel level, string text)
        {
            lock (_disabled)
            {
                if (!_disabled.Contains(level))
                    Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, text);
            }
        }

        public static void Debug(string format, params object[] args) { Write(LogLevel.DEBUG, Text(format, args)); }
        public static void Info(string format, params object[] args) { Write(LogLevel.INFO, Text(format, args)); }
        public static void InfoTag(string tag, string format, params object[] args) { Write(LogLevel.INFO, "[" + tag + "] " + Text(format, args)); }
        public static void Warning(string format, params object[] args) { Write(LogLevel.WARNING, Text(format, args)); }
        public static void Error(string format, params object[] args) { Write(LogLevel.ERROR, Text(format, args)); }
        public static void Fatal(string format, params object[] args) { Write(LogLevel.FATAL, Text(format, args)); }

        public static LogBuilder BeginLog(LogLevel level, string text) { return new LogBuilder(level, text); }

        /// <summary>One log entry built in parts and written by Commit.</summary>
        public class LogBuilder
        {
            private readonly LogLevel _level;
            private readonly StringBuilder _text;

            internal LogBuilder(LogLevel level, string text) { _level = level; _text = new StringBuilder(text); }

            public void Append(string format, params object[] args) { _text.Append(Text(format, args)); }
            public void Commit() { Write(_level, _text.ToString()); }
        }
    }

    public static class JSON
    {
        internal static readonly JsonSerializer Serializer = JsonSerializer.CreateDefault();

        public static string Serialize(object value) { return JsonConvert.SerializeObject(value); }
        public static T Parse<T>(string text) { return JsonConvert.DeserializeObject<T>(text); }
    }

    public static class Util
    {
        /// <summary>The whole numbers from begin up to end, end left out.</summary>
        public static IEnumerable<int> Range(int begin, int end) { return Enumerable.Range(begin, end - begin); }
    }
}
