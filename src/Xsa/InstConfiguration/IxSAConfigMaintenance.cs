using System.Collections.Generic;
using Keysight.SA.InstConfInterfaces;

namespace Xsa.InstConfiguration
{
    /// <summary>
    /// The configuration as its maintainers change it: identity values, and which process
    /// configuration is current.
    /// </summary>
    public interface IxSAConfigMaintenance
    {
        string ModelNumber { get; set; }
        string ModelName { get; set; }
        string SerialNumber { get; set; }
        string HostId { get; set; }

        /// <summary>The process configurations by name, in the order of the file.</summary>
        Dictionary<string, IxSAProcessConfiguration> Configs { get; }
        /// <summary>One entry for each product family that has a process configuration.</summary>
        Dictionary<ProductFamilyEnum, IxSAFamilyConfiguration> FamilyConfigs { get; }

        /// <summary>Makes the named process configuration current; throws for an unknown name.</summary>
        void SetCurrentProcessConfig(string configName);
        IProcessConfigMaintenance GetMaintenanceInterface(IxSAProcessConfiguration config);
    }
}
