using System;
using Agilent.SA.LicenseCommonInterfaces;

namespace Agilent.SA.PhysicalLicenseInterfaces
{
    /// <summary>
    /// A license that a bundle enables, from the firmware version on. Entries order by feature
    /// and version as license keys do, then by firmware version.
    /// </summary>
    public class PhysicalLicenseBundleEntryInfo : IPhysicalLicenseId, IComparable<PhysicalLicenseBundleEntryInfo>
    {
        /// <param name="earliestFirmwareVersion">The first firmware level, e.g. "A.19.50", that
        /// the entry is enabled on; null for any.</param>
        public PhysicalLicenseBundleEntryInfo(string feature, string version, string earliestFirmwareVersion)
        {
            Feature = feature;
            Version = version;
            EarliestFirmwareVersion = new FirmwareVersionIdentifier(earliestFirmwareVersion, null, null);
        }

        public string Feature { get; private set; }

        public string Version { get; private set; }

        public FirmwareVersionIdentifier EarliestFirmwareVersion { get; private set; }

        public int CompareTo(PhysicalLicenseBundleEntryInfo other)
        {
            if (other == null) return 1;
            int result = new PhysicalLicenseKey(Feature, Version).CompareTo(new PhysicalLicenseKey(other.Feature, other.Version));
            return result != 0 ? result : EarliestFirmwareVersion.CompareTo(other.EarliestFirmwareVersion);
        }

        public override string ToString()
        {
            string fw = EarliestFirmwareVersion.ToString();
            return new PhysicalLicenseKey(Feature, Version) + (fw.Length > 0 ? " from " + fw : string.Empty);
        }
    }
}
