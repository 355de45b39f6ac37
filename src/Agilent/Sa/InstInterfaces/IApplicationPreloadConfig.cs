using System;
using System.Collections.Generic;

namespace Agilent.SA.InstInterfaces
{
    /// <summary>
    /// Which applications are preloaded at start-up, in which order, which one starts at power on,
    /// and what they are estimated to need of virtual memory.
    /// </summary>
    public interface IApplicationPreloadConfig
    {
        /// <summary>The licensed built-in applications, by SCPI (long) name.</summary>
        Dictionary<string, IApplicationInfo> InstalledAndLicensedInternalApps { get; }
        List<string> OrderedLicensedApps { get; }
        List<string> PreloadApps { get; }
        string PowerOnMode { get; }
        event EventHandler PowerOnModeChanged;
        bool SelectionOverflow { set; }

        long GetVirtualMemoryUpperLimit();
        long GetVirtualMemoryUpperLimitForSpeed();
        long GetTotalVirtualMemoryEstimate(List<string> scpiNames);
        void WriteToRegistry();
    }
}
