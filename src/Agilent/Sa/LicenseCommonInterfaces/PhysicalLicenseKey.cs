using System;

namespace Agilent.SA.LicenseCommonInterfaces
{
    /// <summary>
    /// Identifies a physical license by feature and version. The version "*" means any version of
    /// the feature. Keys are equal when feature and version text are equal (ordinal); they order by
    /// feature (ordinal), then by version with "*" first and numeric versions in numeric order.
    /// </summary>
    [Serializable]
    public class PhysicalLicenseKey : IComparable<PhysicalLicenseKey>, IComparable, IEquatable<PhysicalLicenseKey>
    {
        public const string DefaultVersion = "1.000";

        private static readonly char[] FeatureVersionDelimiters = new char[] { ':', ',' };

        public PhysicalLicenseKey(string feature, string version)
        {
            Feature = feature;
            Version = new PhysicalLicenseVersion(version);
        }

        public PhysicalLicenseKey(PhysicalLicenseKey other)
            : this(other.Feature, other.VersionText)
        {
        }

        /// <summary>
        /// Parses "FEATURE[:VERSION]" (or "FEATURE,VERSION"). Without a version the key is for any
        /// version when anyVersionIfMissing is true, else for the default version "1.000".
        /// </summary>
        public PhysicalLicenseKey(string featureVersion, bool anyVersionIfMissing)
        {
            string[] parts = featureVersion.Split(FeatureVersionDelimiters, 2);
            string version = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            if (version.Length == 0)
                version = anyVersionIfMissing ? PhysicalLicenseVersion.AnyVersionText : DefaultVersion;
            Feature = parts[0].Trim();
            Version = new PhysicalLicenseVersion(version);
        }

        public string Feature { get; private set; }

        public PhysicalLicenseVersion Version { get; private set; }

        public string VersionText { get { return Version.Text; } }

        public bool MatchAnyVersion { get { return Version.IsAnyVersion; } }

        public int CompareTo(PhysicalLicenseKey other)
        {
            if (other == null) return 1;
            int result = string.CompareOrdinal(Feature, other.Feature);
            return result != 0 ? result : Version.CompareTo(other.Version);
        }

        int IComparable.CompareTo(object obj)
        {
            return CompareTo(obj as PhysicalLicenseKey);
        }

        public bool Equals(PhysicalLicenseKey other)
        {
            return other != null && string.Equals(Feature, other.Feature, StringComparison.Ordinal)
                && string.Equals(VersionText, other.VersionText, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as PhysicalLicenseKey);
        }

        public override int GetHashCode()
        {
            return ((Feature ?? string.Empty).GetHashCode() * 397) ^ VersionText.GetHashCode();
        }

        /// <summary>"FEATURE:VERSION"</summary>
        public override string ToString()
        {
            return Feature + ":" + VersionText;
        }
    }
}
