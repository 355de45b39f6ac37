// Stand-in: the logical license of the stand-in application Monitor (see README).
using Agilent.SA.LogicalLicenseInterfaces;
using Agilent.SA.LogicalLicenses;

namespace AppLogicalLicense
{
    /// <summary>Comes with the instrument: it depends on no physical license.</summary>
    public class MonitorLicense : LogicalLicenseBase, IAppInfoLogicalLicense
    {
        public MonitorLicense()
            : base("Monitor", "RTSM", "Real-Time Spectrum Monitor")
        {
        }
    }
}
