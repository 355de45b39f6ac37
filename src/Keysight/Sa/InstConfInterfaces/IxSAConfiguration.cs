namespace Keysight.SA.InstConfInterfaces
{
    /// <summary>
    /// The instrument's configuration as the rest of the program reads it: identity, secure
    /// storage state, the process configurations and the settings.
    /// </summary>
    public interface IxSAConfiguration
    {
        string ModelNumber { get; }
        string ModelName { get; }
        string SerialNumber { get; }
        string HostId { get; }
        bool UsesSerialNumber { get; }
        bool IsSecureStorageInitialized { get; }
        bool IsControllerSecureStorageInitialized { get; }
        bool IsStandaloneApp { get; }
        bool AllowMultiInstance { get; }
        bool IsSimulatedPhysics { get; }
        PhysicsImplementationEnum PhysicsImplementation { get; }

        /// <summary>"N/A" when no process configuration is current.</summary>
        string CurrentProcessConfigName { get; }
        IxSAProcessConfiguration CurrentProcessConfig { get; }
        IxSAFamilyConfiguration CurrentFamilyConfig { get; }
        IxSASettings Settings { get; }

        string[] GetEnabledConfigurationNames();
        bool IsProcessConfigDisplayable(string configName);
        /// <summary>Null for an unknown name.</summary>
        IxSAProcessConfiguration GetConfiguration(string configName);
        string GetConfigFileFolder();
    }
}
