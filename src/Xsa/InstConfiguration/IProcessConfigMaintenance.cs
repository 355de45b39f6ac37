using Keysight.SA.InstConfInterfaces;

namespace Xsa.InstConfiguration
{
    /// <summary>A process configuration as its maintainers change it.</summary>
    public interface IProcessConfigMaintenance : IxSAProcessConfiguration
    {
        bool IsModuleSecureStorageInitialized { get; set; }
    }
}
