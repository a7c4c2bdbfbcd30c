using System;

namespace TrackIt.Utility.Common.Logging
{
    /// <summary>
    /// Writes log lines to standard output.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Logs an informational message.
        /// </summary>
        public static void Info(string format, params object[] args)
        {
            Write("INFO", null, null, format, args);
        }

        /// <summary>
        /// Logs an error message.
        /// </summary>
        public static void Error(string format, params object[] args)
        {
            Write("ERROR", null, null, format, args);
        }

        /// <summary>
        /// Logs an error message under a category.
        /// </summary>
        public static void Error(string category, string format, params object[] args)
        {
            Write("ERROR", category, null, format, args);
        }

        /// <summary>
        /// Logs an error message and its exception under a category.
        /// </summary>
        public static void Error(string category, Exception exception, string format, params object[] args)
        {
            Write("ERROR", category, exception, format, args);
        }

        private static void Write(string level, string category, Exception exception, string format, object[] args)
        {
            string line = level;

            if (category != null)
            {
                line += " [" + category + "]";
            }

            line += " " + (args.Length == 0 ? format : string.Format(format, args));

            if (exception != null)
            {
                line += " " + exception.Message;
            }

            Console.WriteLine(line);
        }
    }
}
