namespace Keysight.SA.InstConfInterfaces
{
    /// <summary>
    /// One process configuration of the instrument: the product family it runs as, whether its
    /// hardware is installed, and the module that gives its host id.
    /// </summary>
    public interface IxSAProcessConfiguration
    {
        string ConfigurationName { get; }
        ProductFamilyEnum ProductFamily { get; }
        HWStatusEnum HWStatus { get; }
        string HostIdModel { get; }
        string HostIdSerialNumber { get; }
        bool HostIdEnabled { get; }
    }
}
