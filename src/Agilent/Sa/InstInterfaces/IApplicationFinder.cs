using System.Collections.Generic;

namespace Agilent.SA.InstInterfaces
{
    /// <summary>Finds the installed applications and answers questions about them.</summary>
    public interface IApplicationFinder
    {
        /// <summary>Every installed application, built-in and external, by name.</summary>
        Dictionary<string, ApplicationInfo> InstalledApplications { get; }

        string GetScpiLongNameByAppName(string appName);
    }
}
