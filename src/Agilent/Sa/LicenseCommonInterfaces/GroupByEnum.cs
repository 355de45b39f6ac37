using System;

namespace Agilent.SA.LicenseCommonInterfaces
{
    /// <summary>
    /// The kinds of group a physical license belongs to. A search may name several; All names
    /// every kind that matches a whole id, so a prefix match (StartsWith) must be asked for.
    /// </summary>
    [Flags]
    public enum GroupByEnum
    {
        Null = 0,
        /// <summary>The license itself: the id is its key text "FEATURE[:VERSION]".</summary>
        PhysicalLicense = 1,
        /// <summary>The base of the feature, e.g. MODEL for MODEL-503.</summary>
        BaseId = 2,
        Feature = 4,
        /// <summary>The package the license's definition puts it in.</summary>
        LicenseGroup = 8,
        /// <summary>The feature's text before its first '-'.</summary>
        StemId = 16,
        /// <summary>Features that start with the id.</summary>
        StartsWith = 32,
        All = PhysicalLicense | BaseId | Feature | LicenseGroup | StemId,
        Default = All
    }
}
