using System;

namespace BrariVan.Utility.Common.Logging
{
    /// <summary>
    /// Writes the log of BrariVan! components to the console.
    /// </summary>
    /// <remarks>
    /// A message is a format for its arguments; a message without arguments is written as it stands.
    /// </remarks>
    public static class Log
    {
        /// <summary>
        /// One lock for all callers serializes writes from every thread.
        /// </summary>
        private static readonly object WriteLock = new object();

        /// <summary>Writes a debug message.</summary>
        public static void Debug(string format, params object[] args)
        {
            Write("DEBUG", null, null, format, args);
        }

        /// <summary>Writes an information message.</summary>
        public static void Info(string format, params object[] args)
        {
            Write("INFO", null, null, format, args);
        }

        /// <summary>Writes a warning.</summary>
        public static void Warn(string format, params object[] args)
        {
            Write("WARN", null, null, format, args);
        }

        /// <summary>Writes a warning about an exception.</summary>
        public static void Warn(Exception exception, string format, params object[] args)
        {
            Write("WARN", null, exception, format, args);
        }

        /// <summary>Writes a warning about an exception.</summary>
        public static void Warn(Exception exception)
        {
            // The exception message is passed with no arguments, so Format writes it as it stands
            // and braces in it cannot break string.Format.
            Write("WARN", null, exception, exception.Message);
        }

        /// <summary>Writes a warning in a logging category.</summary>
        public static void Warn(LoggingCategory category, string format, params object[] args)
        {
            Write("WARN", category, null, format, args);
        }

        /// <summary>Writes a warning about an exception in a logging category.</summary>
        public static void Warn(LoggingCategory category, Exception exception, string format, params object[] args)
        {
            Write("WARN", category, exception, format, args);
        }

        /// <summary>Writes an error.</summary>
        public static void Error(string format, params object[] args)
        {
            Write("ERROR", null, null, format, args);
        }

        /// <summary>Writes an error about an exception.</summary>
        public static void Error(Exception exception, string format, params object[] args)
        {
            Write("ERROR", null, exception, format, args);
        }

        /// <summary>Writes an error about an exception.</summary>
        public static void Error(Exception exception)
        {
            Write("ERROR", null, exception, exception.Message);
        }

        /// <summary>Writes an error in a logging category.</summary>
        public static void Error(LoggingCategory category, string format, params object[] args)
        {
            Write("ERROR", category, null, format, args);
        }

        /// <summary>
        /// Writes the start of a traced operation and starts timing it.
        /// </summary>
        /// <returns>The stopwatch that times the operation.</returns>
        public static Stopwatch TraceIn(string format, params object[] args)
        {
            Write("TRACE", null, null, format, args);
            Stopwatch stopwatch = new Stopwatch();
            // Timing starts after the trace line is written, so the console write is not counted.
            stopwatch.Start();
            return stopwatch;
        }

        /// <summary>Writes the end of a traced operation.</summary>
        public static void TraceOut()
        {
            Write("TRACE", null, null, "Done.");
        }

        /// <summary>Writes the end of a traced operation and its time.</summary>
        public static void TraceOut(Stopwatch stopwatch)
        {
            TraceOut(stopwatch, "Done.");
        }

        /// <summary>Writes the end of a traced operation, a message and its time.</summary>
        public static void TraceOut(Stopwatch stopwatch, string format, params object[] args)
        {
            stopwatch.Stop();
            // The caller's text is formatted first and then passed in as an argument, so its
            // braces are not read a second time. "Done." after 42 ms gives "Done. (42 ms)".
            Write("TRACE", null, null, "{0} ({1} ms)", Format(format, args), stopwatch.ElapsedMilliseconds);
        }

        private static string Format(string format, object[] args)
        {
            // With no arguments, the format is returned untouched. With arguments, unbalanced
            // braces make string.Format throw FormatException.
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }

        private static void Write(string level, LoggingCategory category, Exception exception, string format, params object[] args)
        {
            string message = Format(format, args);
            if (category != null)
            {
                message = "[" + category.Name + "] " + message;
            }

            if (exception != null)
            {
                // The exception's ToString, including its stack trace, goes on the lines after the
                // message.
                message += Environment.NewLine + exception;
            }

            lock (WriteLock)
            {
                // The time is local and given to the millisecond. The level is left-aligned in 5
                // columns, so "INFO" and "WARN" get a trailing space and messages line up after
                // "ERROR".
                Console.WriteLine("{0:HH:mm:ss.fff} {1,-5} {2}", DateTime.Now, level, message);
            }
        }
    }
}
