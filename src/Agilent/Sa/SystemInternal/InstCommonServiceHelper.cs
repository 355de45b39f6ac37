using System;
using System.Diagnostics;
using System.Threading;
using Agilent.SA.Utils;

namespace Agilent.SA.SystemInternal
{
    /// <summary>Waits for the instrument's common-services program, Agilent.SA.InstCommonServices.exe.</summary>
    public static class InstCommonServiceHelper
    {
        private const string ExeName = "Agilent.SA.InstCommonServices.exe";

        public delegate void LogEventDelegate(string message, EventLogEntryType type);

        /// <summary>Told when the program is not ready in time.</summary>
        public static event LogEventDelegate LogEvent;

        /// <summary>
        /// True once the program runs; false, told to LogEvent at <paramref name="errorReportLevel"/>,
        /// when it does not within <paramref name="timeoutInSec"/> seconds.
        /// </summary>
        public static bool WaitForReady(int timeoutInSec, EventLogEntryType errorReportLevel)
        {
            DateTime end = DateTime.Now.AddSeconds(timeoutInSec);
            while (!SingleApplication.AreAnyRunning(ExeName))
            {
                if (DateTime.Now >= end)
                {
                    LogEventDelegate log = LogEvent;
                    if (log != null)
                        log(ExeName + " is not running after " + timeoutInSec + " s", errorReportLevel);
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
