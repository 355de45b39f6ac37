using Agilent.SA.LicenseCommonInterfaces;

namespace Agilent.SA.PhysicalLicenseInterfaces
{
    /// <summary>What both a physical license and its definition tell about themselves.</summary>
    public interface IPhysicalLicBaseInfo
    {
        PhysicalLicenseKey Key { get; }
        string Feature { get; }
        /// <summary>One line for traces and reports.</summary>
        string StateSummary { get; }
    }
}
