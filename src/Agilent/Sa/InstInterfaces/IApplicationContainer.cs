using System.Collections;
using System.Collections.Generic;

namespace Agilent.SA.InstInterfaces
{
    /// <summary>
    /// The container of the instrument's measurement applications: the licensed catalog, and the
    /// applications a service license adds to it or takes from it.
    /// </summary>
    public interface IApplicationContainer
    {
        /// <summary>The licensed applications by name.</summary>
        Hashtable Catalog { get; }

        void CatalogBackDoorLicensedSWApp(string appName);
        void DecatalogBackDoorLicensedSWApp(string appName);

        List<IHostedApplication> GetExecutingApplications();
        List<IHostedApplication> GetPreloadedApplications();
        Dictionary<string, string> LegacyNameToName { get; }
    }
}
