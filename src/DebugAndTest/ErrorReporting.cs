/*
 * Writes error messages, and optionally exceptions, to errors.txt under the save-game folder.
 * Messages flagged once-only can be suppressed when they repeat.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Armada2526.DebugAndTest
{
    static class ErrorReporting
    {
        const string errorFileName = "errors.txt";
        /// <summary>
        /// Stays false until the first call, so the first write in a run overwrites the file and
        /// later writes append. It is set even when no save path exists, so a file written later
        /// will be appended to.
        /// </summary>
        static bool errorReportedAlready;
        /// <summary>
        /// Created on the first once-only call. It maps each message to the exception type it was
        /// last logged with.
        /// </summary>
        static Dictionary<string, Type> alreadyReported;

        public static void LogException(string msg, Exception ex = null, bool onceOnly = false)
        {
            if (onceOnly && alreadyReported == null)
            {
                alreadyReported = [];
            }

            if (onceOnly)
            {
                if(alreadyReported.TryGetValue(msg,out Type typeWas))
                {
                    // A repeat is skipped when no exception is given, or when the exception type
                    // matches the stored one. A new type for the same message is logged, and it
                    // replaces the stored type.
                    if(ex == null || typeWas == ex.GetType())
                    {
                        return;// same message is now same type, end
                    }
                }
                if (ex == null)
                {
                    alreadyReported.Add(msg, typeof(Exception));
                }
                else
                {
                    alreadyReported[msg] = ex.GetType();
                }
            }

            // With no save path set, nothing is written, but once-only bookkeeping has already
            // been recorded.
            if (Armada.SaveGamePath != null)
            {
                string path = Path.Combine(Armada.SaveGamePath, errorFileName);
                using TextWriter tw = new StreamWriter(path, errorReportedAlready);// appends after the first report
                tw.WriteLine(msg);
                if (ex != null)
                {
                    tw.WriteLine(ex);
                }
                tw.WriteLine();
                tw.Close();
            }
            errorReportedAlready = true;
        }
    }
}
