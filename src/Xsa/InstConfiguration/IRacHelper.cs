using System;
using System.Diagnostics;

namespace Xsa.InstConfiguration
{
    /// <summary>
    /// Where the registry and configuration helpers report: the program that loads the
    /// configuration hands one in.
    /// </summary>
    public interface IRacHelper
    {
        TraceSwitch DebugSwitch { get; }

        void OnProductNameValueAccessError(string unknownMsg);
        void PostDebugWarning(string codeSegment, string msg, RegAndConfigHelper.PostInstErrorEnum postInstError);
        void PostDebugError(string codeSegment, string msg, RegAndConfigHelper.PostInstErrorEnum postInstError);
        void PostDebugException(string codeSegment, string msg, Exception ex, bool assert,
                                RegAndConfigHelper.PostInstErrorEnum postInstError);
        void ReportDebugStatus(string codeSegment, string msg);
    }
}
