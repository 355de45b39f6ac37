using System;

namespace Agilent.SA.LicenseCommonInterfaces
{
    /// <summary>
    /// A license as one source holds it: its key, its source, and the groups it belongs to.
    /// </summary>
    public abstract class LicenseInfoBase : IPhysicalLicenseId
    {
        private LicenseTemplateData _templateData;

        protected LicenseInfoBase(PhysicalLicenseKey key, LicenseSourceEnum source)
        {
            Key = key;
            LicenseSource = source;
        }

        public PhysicalLicenseKey Key { get; private set; }

        public LicenseSourceEnum LicenseSource { get; private set; }

        public virtual string Feature { get { return Key.Feature; } }

        public virtual string Version { get { return Key.VersionText; } }

        /// <summary>The base id and option of the feature.</summary>
        public LicenseTemplateData TemplateData
        {
            get { return _templateData ?? (_templateData = new LicenseTemplateData(Feature)); }
        }

        public bool MatchesGroup(string groupId, GroupByEnum searchBy)
        {
            return MatchesGroup(this, groupId, searchBy, TemplateData);
        }

        /// <summary>
        /// True when the license belongs to the group named by groupId in any of the kinds that
        /// searchBy sets. Names are compared trimmed and without regard to case; a blank groupId
        /// matches nothing. templateData may be null: it is then taken from the feature.
        /// </summary>
        public static bool MatchesGroup(IPhysicalLicenseId id, string groupId, GroupByEnum searchBy, LicenseTemplateData templateData)
        {
            if (id == null || string.IsNullOrWhiteSpace(groupId) || string.IsNullOrWhiteSpace(id.Feature))
                return false;

            groupId = groupId.Trim();
            string feature = id.Feature.Trim();
            if (templateData == null)
                templateData = new LicenseTemplateData(feature);

            if (searchBy.IsSet(GroupByEnum.Feature) && SameId(feature, groupId))
                return true;
            if (searchBy.IsSet(GroupByEnum.BaseId) && SameId(templateData.BaseId, groupId))
                return true;
            if (searchBy.IsSet(GroupByEnum.LicenseGroup) && SameId(templateData.LicenseGroupId, groupId))
                return true;
            if (searchBy.IsSet(GroupByEnum.StemId) && SameId(StemId(feature), groupId))
                return true;
            if (searchBy.IsSet(GroupByEnum.StartsWith) && feature.StartsWith(groupId, StringComparison.InvariantCultureIgnoreCase))
                return true;
            if (searchBy.IsSet(GroupByEnum.PhysicalLicense))
            {
                PhysicalLicenseKey key = new PhysicalLicenseKey(groupId, true);
                return SameId(feature, key.Feature) && (key.MatchAnyVersion || key.VersionText == (id.Version ?? string.Empty).Trim());
            }
            return false;
        }

        /// <summary>The text before the first '-', as the license table groups stems.</summary>
        private static string StemId(string feature)
        {
            string[] parts = feature.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length > 0 ? parts[0] : string.Empty;
        }

        private static bool SameId(string name, string groupId)
        {
            return !string.IsNullOrWhiteSpace(name) && string.Equals(name.Trim(), groupId, StringComparison.InvariantCultureIgnoreCase);
        }

        public override string ToString()
        {
            return string.Format("{0} ({1})", Key, LicenseSource);
        }
    }
}
