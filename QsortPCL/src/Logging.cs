/*
 * Provides one process-wide logger, created lazily with double-checked locking. Each platform sets
 * Writer and Level. With no Writer every call does nothing. error, warn and info format the
 * message and filter by Level: 0 writes all three, 1 writes warn and error, 2 writes only error,
 * and any higher value writes none. Log writes a timestamped line and flushes under a lock, so
 * lines from different threads do not interleave.
 */
using System;
using System.IO;

namespace QsortPCL
{
    /// <summary>
    /// QSortPCL logging object, designed to be initialised per platform.
    /// </summary>
    public sealed class Logging
    {
        /// <summary>
        /// volatile makes sure other threads see the fully constructed instance in the unlocked
        /// null check.
        /// </summary>
        private static volatile Logging instance;
        private static object syncRoot = new Object();
        private static readonly object syncWriter = new object();
        
        private Logging() { }

        public static Logging Instance
        {
            get
            {
                // The first check skips the lock once the instance exists. The second check inside
                // the lock stops two racing threads from both creating an instance.
                if (instance == null)
                {

                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new Logging();
                    }
                }

                return instance;
            }
        }

        public TextWriter Writer { get; set; }

        /// <summary>
        /// Lower values let through more output. A negative Level passes everything, the same as 0.
        /// </summary>
        public int Level { get; set; }

        public void error(string msg, params object[] args)
        {
            if (Writer != null && Level <= 2)
            {
                // String.Format throws a FormatException if msg has a placeholder index beyond the
                // supplied args, or a stray brace.
                Log("Error: " + String.Format(msg, args));
            }
        }

        public void warn(string msg, params object[] args)
        {
            if (Writer != null && Level <= 1)
            {
                Log("Warn : " + String.Format(msg, args));
            }
        }

        public void info(string msg, params object[] args)
        {
            if (Writer != null && Level <= 0)
            {
                Log("     : " + String.Format(msg, args));
            }
        }

        public void Log(string logMessage)
        {
            if (Writer != null)
            {
                // The lock covers both the write and the flush, so each message goes out as one
                // whole line even when several threads log at once.
                lock (syncWriter)
                {
                    Writer.WriteLine("{0}: {1}", DateTime.Now.ToString(), logMessage);
                    Writer.Flush();
                }
            }
        }
    }
}
