using Agilent.SA.LicenseCommonInterfaces;

namespace Agilent.SA.PhysicalLicenseInterfaces
{
    /// <summary>A license was added to or removed from the group groupId.</summary>
    public delegate void PhysicalLicenseGroupChangedDelegate(string groupId, PhysicalLicenseKey key, IPhysicalLicense license, PhysicalLicenseEventType eventType);
}
