using System.Collections.Generic;
using Agilent.SA.LicenseHandlerInterfaces;

namespace Agilent.SA.PhysicalLicenseInterfaces
{
    /// <summary>
    /// Defines an application's physical licenses and creates them. The handler creates the
    /// factory by its parameterless constructor.
    /// </summary>
    public interface IPhysicalLicenseFactory
    {
        IEnumerable<IPhysicalLicenseCreationInfo> LicenseList { get; }

        IPhysicalLicense CreatePhysicalLicense(ILicenseHandler handler, IPhysicalLicenseCreationInfo createInfo,
                                               IModelPhysicalLicenseFactory modelFactory, string fwVersion, string version);
    }
}
