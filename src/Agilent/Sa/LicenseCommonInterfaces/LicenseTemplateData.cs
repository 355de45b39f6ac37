using System;

namespace Agilent.SA.LicenseCommonInterfaces
{
    /// <summary>
    /// The parts of a license feature name "BASE-OPTION": MODEL-503 has the base id MODEL and
    /// the option 503; a feature without '-' is its own base id and has no option. The license
    /// group is the package a definition puts the license in; the name alone gives none.
    /// </summary>
    public class LicenseTemplateData
    {
        private static readonly char[] BaseOptionSeparators = new char[] { '-' };

        public LicenseTemplateData(string feature)
        {
            string[] parts = (feature ?? string.Empty).Split(BaseOptionSeparators, StringSplitOptions.RemoveEmptyEntries);
            BaseId = parts.Length > 0 ? parts[0].Trim() : string.Empty;
            Option = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            LicenseGroupId = string.Empty;
        }

        public string BaseId { get; private set; }

        public string Option { get; private set; }

        public string LicenseGroupId { get; private set; }
    }
}
