namespace Agilent.SA.PhysicalLicenseInterfaces
{
    /// <summary>A physical license as the handler shows it to its callers.</summary>
    public interface IPhysicalLicenseInfo : IPhysicalLicBaseInfo
    {
        PhysicalLicenseState State { get; }
        /// <summary>What enables the license: a signature, or a text such as "enabled by X".</summary>
        string LicenseKey { get; }
    }
}
