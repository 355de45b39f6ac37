namespace Agilent.SA.LicenseCommonInterfaces
{
    /// <summary>What identifies a physical license when it is matched against a group.</summary>
    public interface IPhysicalLicenseId
    {
        string Feature { get; }
        string Version { get; }
    }
}
