using System.Collections.Generic;
using Agilent.SA.LicenseHandlerInterfaces;
using Agilent.SA.PhysicalLicenseInterfaces;

namespace Agilent.SA.PhysicalLicenses
{
    /// <summary>Base of the physical license factories; the handler tells them the instrument's model.</summary>
    public abstract class PhysicalLicenseFactoryBase : IPhysicalLicenseFactory
    {
        /// <summary>The instrument's model number, set by the license handler when it starts.</summary>
        public static string ModelNumber { get; set; }

        public abstract IEnumerable<IPhysicalLicenseCreationInfo> LicenseList { get; }

        public abstract IPhysicalLicense CreatePhysicalLicense(ILicenseHandler handler, IPhysicalLicenseCreationInfo createInfo,
                                                               IModelPhysicalLicenseFactory modelFactory, string fwVersion, string version);
    }
}
