using System;

namespace SyslogCollectorPlugin
{
    /// <summary>
    /// The plug-in's log: one line per call on standard error, with the time and the level.
    /// </summary>
    public static class LANDETROLog
    {
        public static void LogInfo(string format, params object[] args)
        {
            Write("INFO", format, args);
        }

        public static void LogWarning(string format, params object[] args)
        {
            Write("WARNING", format, args);
        }

        public static void LogError(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        public static void LogException(Exception ex)
        {
            LogExceptionEx(string.Empty, ex);
        }

        public static void LogExceptionEx(string text, Exception ex)
        {
            Write("ERROR", text + ex.GetType().FullName + ": " + ex.Message, null);
        }

        // Formats only when arguments are given, so a text with braces and no arguments stays as it is.
        private static void Write(string level, string format, object[] args)
        {
            string text = (args == null || args.Length == 0) ? format : string.Format(format, args);
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, level, text);
        }
    }
}
