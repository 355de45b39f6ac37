// Stand-in: the logical license of the stand-in application IQAnalyzer (see README).
using Agilent.SA.LogicalLicenseInterfaces;
using Agilent.SA.LogicalLicenses;

namespace AppLogicalLicense
{
    /// <summary>Comes with the instrument: it depends on no physical license.</summary>
    public class IQAnalyzerLicense : LogicalLicenseBase, IAppInfoLogicalLicense
    {
        public IQAnalyzerLicense()
            : base("IQAnalyzer", "BASIC", "IQ Analyzer (Basic)")
        {
        }
    }
}
