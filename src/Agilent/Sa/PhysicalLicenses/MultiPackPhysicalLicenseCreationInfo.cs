/*
 * Definition of a multi-pack license; it adds nothing to PhysicalLicenseCreationInfo and passes
 * every argument straight through.
 */
using Agilent.SA.PhysicalLicenseInterfaces;

namespace Agilent.SA.PhysicalLicenses
{
    /// <summary>The definition of a multi-pack physical license (see MultiPackPhysicalLicenseBase).</summary>
    public class MultiPackPhysicalLicenseCreationInfo : PhysicalLicenseCreationInfo
    {
        /// <summary>
        /// A non-null, non-empty bundledLicenses makes the base report IsLicenseBundle as true.
        /// </summary>
        public MultiPackPhysicalLicenseCreationInfo(string feature, string version, string description, EnablesUiType enablesUi,
                                                    PhysicalLicenseOS os, PhysicalLicenseBundleEntryInfo[] bundledLicenses)
            : base(feature, version, description, enablesUi, os, bundledLicenses)
        {
        }
    }
}
