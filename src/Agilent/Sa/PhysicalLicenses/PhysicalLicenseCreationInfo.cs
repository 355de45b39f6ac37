using Agilent.SA.LicenseCommonInterfaces;
using Agilent.SA.PhysicalLicenseInterfaces;

namespace Agilent.SA.PhysicalLicenses
{
    /// <summary>The definition of a physical license, as a factory lists it.</summary>
    public class PhysicalLicenseCreationInfo : IPhysicalLicenseCreationInfo
    {
        /// <param name="version">The version, or "*" for every installed version.</param>
        /// <param name="bundledLicenses">The licenses it enables when it is a bundle, else null.</param>
        public PhysicalLicenseCreationInfo(string feature, string version, string description, EnablesUiType enablesUi,
                                           PhysicalLicenseOS os, PhysicalLicenseBundleEntryInfo[] bundledLicenses)
        {
            Key = new PhysicalLicenseKey(feature, version);
            Description = description ?? string.Empty;
            EnablesUi = enablesUi;
            OS = os;
            BundledLicenses = bundledLicenses;
        }

        public PhysicalLicenseKey Key { get; private set; }

        public string Feature { get { return Key.Feature; } }

        public string Version { get { return Key.VersionText; } }

        public string Description { get; private set; }

        public EnablesUiType EnablesUi { get; private set; }

        public PhysicalLicenseOS OS { get; private set; }

        public PhysicalLicenseBundleEntryInfo[] BundledLicenses { get; private set; }

        public bool IsLicenseBundle { get { return BundledLicenses != null && BundledLicenses.Length > 0; } }

        /// <summary>Takes the other definition's description when this one has none.</summary>
        public bool MergeDefinition(IPhysicalLicenseCreationInfo other)
        {
            if (other == null || Description.Length > 0 || string.IsNullOrEmpty(other.Description))
                return false;
            Description = other.Description;
            return true;
        }

        public string StateSummary
        {
            get { return string.Format("{0} '{1}'{2}", Key, Description, IsLicenseBundle ? " (bundle)" : string.Empty); }
        }

        public override string ToString()
        {
            return StateSummary;
        }
    }
}
