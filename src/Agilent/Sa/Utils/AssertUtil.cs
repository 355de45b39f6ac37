using System;
using System.Diagnostics;

namespace Agilent.SA.Utils
{
    /// <summary>
    /// Debug assertions that only log: a failed condition is written to the trace listeners and
    /// never stops the program with a dialog.
    /// </summary>
    public static class AssertUtil
    {
        public static void DebugAssert(string context, bool condition, string message = "", string detail = "", Exception ex = null)
        {
            if (condition)
                return;
            string text = "Assertion failed: " + context;
            if (!string.IsNullOrEmpty(message)) text += ": " + message;
            if (!string.IsNullOrEmpty(detail)) text += " (" + detail + ")";
            if (ex != null) text += Environment.NewLine + ex;
            Trace.WriteLine(text);
        }
    }
}
