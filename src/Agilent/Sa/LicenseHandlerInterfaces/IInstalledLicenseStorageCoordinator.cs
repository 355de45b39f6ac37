using Agilent.SA.LicenseCommonInterfaces;
using Agilent.SA.PhysicalLicenseInterfaces;

namespace Agilent.SA.LicenseHandlerInterfaces
{
    /// <summary>What the bundle and service license caches ask of the license handler.</summary>
    internal interface IInstalledLicenseStorageCoordinator
    {
        /// <summary>Creates the physical license for the key if a definition waits for it.</summary>
        void UpdatePhysicalLicenseList(PhysicalLicenseKey key);
        bool IsLicensedByALP(PhysicalLicenseKey key);
        bool IsLicensedByBundle(PhysicalLicenseKey key);
        IPhysicalLicense GetPhysicalLicense(PhysicalLicenseKey key);
        string ModelNumber { get; }
        bool ModelIsValid { get; }
    }
}
