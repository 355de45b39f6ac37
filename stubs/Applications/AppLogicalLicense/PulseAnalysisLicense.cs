// Stand-in: the logical license of the stand-in application PulseAnalysis (see README).
using Agilent.SA.LogicalLicenseInterfaces;
using Agilent.SA.LogicalLicenses;

namespace AppLogicalLicense
{
    /// <summary>Valid only while the pulse analysis option license is.</summary>
    public class PulseAnalysisLicense : LogicalLicenseBase, IAppInfoLogicalLicense
    {
        public PulseAnalysisLicense()
            : base("PulseAnalysis", "PULSE", "Pulse Analysis", OptionLicenseFactory.PulseOption)
        {
        }
    }
}
