namespace Xsa.InstConfiguration
{
    /// <summary>The instrument's registry keys; each is a sub-key of the instrument's root key.</summary>
    public enum RegistryKeys
    {
        System,
        InstConfig,
        Applications,
        CalenderData,
        SystemConfigAppSettings
    }
}
