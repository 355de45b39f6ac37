using Agilent.SA.LicenseHandlerInterfaces;
using Agilent.SA.PhysicalLicenseInterfaces;

namespace Agilent.SA.PhysicalLicenses
{
    /// <summary>
    /// A physical license made from a multi-pack definition (MultiPackPhysicalLicenseCreationInfo);
    /// the handler licenses each installed version as it does any other.
    /// </summary>
    public class MultiPackPhysicalLicenseBase : PhysicalLicenseBaseEx
    {
        public MultiPackPhysicalLicenseBase(ILicenseHandler handler, IPhysicalLicenseCreationInfo createInfo, string installedVersion)
            : base(handler, createInfo, installedVersion)
        {
        }
    }
}
