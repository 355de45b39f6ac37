/*
 * Checks the GroupByEnum flag helpers and LicenseInfoBase.MatchesGroup, the latter against one
 * bundle entry, MODEL-503 at version 2.000.
 */
using Agilent.SA.LicenseCommonInterfaces;
using Agilent.SA.PhysicalLicenseInterfaces;
using Xunit;

namespace ConfigureApplications.Tests
{
    public class LicenseGroupTests
    {
        [Fact]
        public void GroupByHelpersTellWhichKindsAreSet()
        {
            GroupByEnum kinds = GroupByEnum.BaseId | GroupByEnum.Feature;

            Assert.True(kinds.IsSet(GroupByEnum.Feature));
            // IsSet needs every bit of its argument; StemId is missing, so the pair fails although
            // Feature is present.
            Assert.False(kinds.IsSet(GroupByEnum.Feature | GroupByEnum.StemId));
            // The Null flag is never reported as set.
            Assert.False(kinds.IsSet(GroupByEnum.Null));
            Assert.True(kinds.AreAnySet(GroupByEnum.Feature | GroupByEnum.StemId));
            Assert.False(kinds.AreAnySet(GroupByEnum.StartsWith));
            // CountValues counts the set flags: BaseId and Feature give 2.
            Assert.Equal(2, kinds.CountValues());
            // All does not include StartsWith.
            Assert.False(GroupByEnum.All.IsSet(GroupByEnum.StartsWith));
        }

        [Fact]
        public void LicenseMatchesGroupOnlyInTheKindsSearched()
        {
            var option = new PhysicalLicenseBundleEntryInfo("MODEL-503", "2.000", null);

            // The group is trimmed and matched without case against the base id, the part before
            // the hyphen.
            Assert.True(LicenseInfoBase.MatchesGroup(option, " model ", GroupByEnum.BaseId, null));
            Assert.False(LicenseInfoBase.MatchesGroup(option, "MODEL", GroupByEnum.Feature, null));
            Assert.True(LicenseInfoBase.MatchesGroup(option, "model-503", GroupByEnum.Feature, null));
            // Under All a "feature:version" group matches when both parts agree; the next line
            // fails on the version alone.
            Assert.True(LicenseInfoBase.MatchesGroup(option, "MODEL-503:2.000", GroupByEnum.All, null));
            Assert.False(LicenseInfoBase.MatchesGroup(option, "MODEL-503:1.000", GroupByEnum.PhysicalLicense, null));
            Assert.False(LicenseInfoBase.MatchesGroup(option, "MOD", GroupByEnum.All, null));
            // A bare prefix matches only when StartsWith is asked for.
            Assert.True(LicenseInfoBase.MatchesGroup(option, "MOD", GroupByEnum.StartsWith, null));
            // A blank group matches nothing, even with every kind and StartsWith set.
            Assert.False(LicenseInfoBase.MatchesGroup(option, " ", GroupByEnum.All | GroupByEnum.StartsWith, null));
        }
    }
}
