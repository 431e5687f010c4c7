using System;
using System.Diagnostics;

namespace LogWrapper
{
    /// <summary>
    /// The library's log: every message goes to System.Diagnostics.Trace with its level,
    /// so the calling application chooses the listeners.
    /// </summary>
    public static class Logger
    {
        public static void Debug(string msg)
        {
            Write("DEBUG", msg);
        }

        public static void Info(string msg)
        {
            Write("INFO", msg);
        }

        public static void Warn(string msg)
        {
            Write("WARN", msg);
        }

        public static void Error(string msg)
        {
            Write("ERROR", msg);
        }

        public static void Error(string format, params object[] args)
        {
            Write("ERROR", string.Format(format, args));
        }

        public static void Fatal(string msg)
        {
            Write("FATAL", msg);
        }

        /// <summary>
        /// Works as an assertion: logs the message when the expected condition is false.
        /// </summary>
        public static void ErrorIf(bool expected, string msg)
        {
            if (!expected)
            {
                Error(msg);
            }
        }

        /// <summary>
        /// Works as an assertion: logs the message when the expected condition is false.
        /// </summary>
        public static void FatalIf(bool expected, string msg)
        {
            if (!expected)
            {
                Fatal(msg);
            }
        }

        private static void Write(string level, string msg)
        {
            Trace.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + msg);
        }
    }
}
