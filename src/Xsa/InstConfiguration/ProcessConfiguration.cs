/*
 * A plain data holder: every property is an auto-property with no checks. Enabled and Displayable
 * are on neither interface, so code must hold this class type to reach them.
 */
using Keysight.SA.InstConfInterfaces;

namespace Xsa.InstConfiguration
{
    /// <summary>A process configuration as the configuration file gives it.</summary>
    internal class ProcessConfiguration : IProcessConfigMaintenance
    {
        public string ConfigurationName { get; set; }
        public ProductFamilyEnum ProductFamily { get; set; }
        public HWStatusEnum HWStatus { get; set; }
        public string HostIdModel { get; set; }
        public string HostIdSerialNumber { get; set; }
        public bool HostIdEnabled { get; set; }
        public bool IsModuleSecureStorageInitialized { get; set; }
        public bool Enabled { get; set; }
        public bool Displayable { get; set; }
    }
}
