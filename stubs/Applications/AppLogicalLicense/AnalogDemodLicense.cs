// Stand-in: the logical license of the stand-in application AnalogDemod (see README).
using Agilent.SA.LogicalLicenseInterfaces;
using Agilent.SA.LogicalLicenses;

namespace AppLogicalLicense
{
    /// <summary>Comes with the instrument: it depends on no physical license.</summary>
    public class AnalogDemodLicense : LogicalLicenseBase, IAppInfoLogicalLicense
    {
        public AnalogDemodLicense()
            : base("AnalogDemod", "ADEMOD", "Analog Demod")
        {
        }
    }
}
