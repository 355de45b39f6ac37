// Stand-in: the physical license factory of the stand-in applications (see README). It defines
// the option license that the pulse analysis application needs.
using System.Collections.Generic;
using Agilent.SA.LicenseHandlerInterfaces;
using Agilent.SA.PhysicalLicenseInterfaces;
using Agilent.SA.PhysicalLicenses;

namespace AppLogicalLicense
{
    public class OptionLicenseFactory : PhysicalLicenseFactoryBase
    {
        public const string PulseOption = "PLS-OPT";

        private static readonly IPhysicalLicenseCreationInfo[] _licenses =
        {
            new PhysicalLicenseCreationInfo(PulseOption, "1.000", "Pulse analysis option", EnablesUiType.NoUserInterface,
                                            PhysicalLicenseOS.All, null)
        };

        public override IEnumerable<IPhysicalLicenseCreationInfo> LicenseList
        {
            get { return _licenses; }
        }

        public override IPhysicalLicense CreatePhysicalLicense(ILicenseHandler handler, IPhysicalLicenseCreationInfo createInfo,
                                                               IModelPhysicalLicenseFactory modelFactory, string fwVersion, string version)
        {
            return new PhysicalLicenseBaseEx(handler, createInfo, version);
        }
    }
}
