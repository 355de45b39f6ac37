// Stand-in: the logical license of the stand-in application SpectrumAnalyzer (see README).
using Agilent.SA.LogicalLicenseInterfaces;
using Agilent.SA.LogicalLicenses;

namespace AppLogicalLicense
{
    /// <summary>Comes with the instrument: it depends on no physical license.</summary>
    public class SpectrumAnalyzerLicense : LogicalLicenseBase, IAppInfoLogicalLicense
    {
        public SpectrumAnalyzerLicense()
            : base("SpectrumAnalyzer", "SA", "Spectrum Analyzer")
        {
        }
    }
}
