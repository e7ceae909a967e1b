/*
 * Sends exceptions and messages to the Trace listeners under a category. Exceptions go under
 * "Exception" with their full ToString text, stack trace included.
 */
using System;
using System.Diagnostics;

namespace aldenoCore.Util
{
    /// <summary>
    /// Writes the program's debug log to System.Diagnostics.Trace.
    /// </summary>
    public static class DebugLogger
    {
        public static void WriteException(Exception exception)
        {
            Trace.WriteLine(exception.ToString(), "Exception");
        }

        public static void WriteExceptionWithComments(Exception exception, string comments)
        {
            // The comments come first, on their own line, before the exception's text.
            Trace.WriteLine(comments + Environment.NewLine + exception, "Exception");
        }

        public static void WriteLine(string category, string message)
        {
            Trace.WriteLine(message, category);
        }
    }
}
