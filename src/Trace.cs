using System;

namespace DorreTor
{
    public enum TraceLevel
    {
        off,
        fatal,
        error,
        warning,
        info,
        debug
    }

    /// <summary>
    /// Writes a message only when its level is within Level, indented by IndentLevel and passed
    /// through Format. Every instance writes through the one shared WriteLine.
    /// </summary>
    public class Trace
    {
        /// <summary>
        /// Spaces per indent level.
        /// </summary>
        private const int INDENT = 4;

        public static Action<string> WriteLine;

        public Trace()
            : this(TraceLevel.info)
        { }

        public Trace(TraceLevel level)
        {
            Level = level;
            Format = s => s;
        }

        public TraceLevel Level { get; set; }

        public int IndentLevel { get; set; }

        public Func<string, string> Format { get; set; }

        public void Fatal(string message) { Write(TraceLevel.fatal, message); }

        public void Error(string message) { Write(TraceLevel.error, message); }

        public void Warning(string message) { Write(TraceLevel.warning, message); }

        public void Info(string message) { Write(TraceLevel.info, message); }

        public void Debug(string message) { Write(TraceLevel.debug, message); }

        public void LevelInfo()
        {
            WriteLine?.Invoke("Trace levels: " + string.Join(", ", Enum.GetNames(typeof(TraceLevel))));
        }

        private void Write(TraceLevel level, string message)
        {
            if (level <= Level)
            {
                WriteLine?.Invoke(new string(' ', INDENT * IndentLevel) + Format(message));
            }
        }
    }
}
