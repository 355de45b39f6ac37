/*
 * Tests parsing, equality, ordering and date conversion of physical license keys. Keys are built
 * either from "feature:version" text or from separate feature and version strings, and they are
 * expected to work as dictionary keys by value and to sort.
 */
using System.Collections.Generic;
using System.Linq;
using Agilent.SA.LicenseCommonInterfaces;
using Xunit;

namespace ConfigureApplications.Tests
{
    public class PhysicalLicenseKeyTests
    {
        [Fact]
        public void FeatureVersionTextParsesWithAnyOrDefaultVersionWhenNoneIsGiven()
        {
            var given = new PhysicalLicenseKey("OPT-A:2.000", false);
            var any = new PhysicalLicenseKey("OPT-A", true);
            // The flag decides what a bare feature means: true gives the any-version "*", false
            // gives version 1.000.
            var byDefault = new PhysicalLicenseKey("OPT-A", false);

            Assert.Equal("OPT-A:2.000", given.ToString());
            Assert.True(any.MatchAnyVersion);
            Assert.Equal("*", any.VersionText);
            Assert.False(byDefault.MatchAnyVersion);
            Assert.Equal("OPT-A:1.000", byDefault.ToString());
        }

        [Fact]
        public void KeysAreEqualByValueAndAnyVersionIsNotAConcreteVersion()
        {
            var table = new Dictionary<PhysicalLicenseKey, int> { { new PhysicalLicenseKey("OPT-A", "1.000"), 1 }, { new PhysicalLicenseKey("OPT-A", "*"), 2 } };

            Assert.Equal(1, table[new PhysicalLicenseKey("OPT-A", "1.000")]);
            Assert.Equal(2, table[new PhysicalLicenseKey("OPT-A:*", false)]);
            // Feature comparison is case-sensitive, and version text is not normalized, so 1.0 and
            // 1.000 give different keys.
            Assert.False(table.ContainsKey(new PhysicalLicenseKey("opt-a", "1.000")));
            Assert.NotEqual(new PhysicalLicenseKey("OPT-A", "1.0"), new PhysicalLicenseKey("OPT-A", "1.000"));
        }

        [Fact]
        public void KeysOrderByFeatureThenAnyVersionThenNumericVersion()
        {
            var keys = new[] { "OPT-B:1.000", "OPT-A:10.000", "OPT-A:2.000", "OPT-A:*", "OPT-A:2024.0515" }
                .Select(text => new PhysicalLicenseKey(text, false)).ToList();

            keys.Sort();

            // Any-version sorts first, then versions by numeric value, so 10.000 follows 2.000
            // even though it would come before it as text.
            Assert.Equal(new[] { "OPT-A:*", "OPT-A:2.000", "OPT-A:10.000", "OPT-A:2024.0515", "OPT-B:1.000" },
                         keys.Select(k => k.ToString()));
        }

        [Fact]
        public void DateCodedVersionsGiveTheirDateAndOthersTheDefault()
        {
            Assert.Equal(new System.DateTime(2024, 5, 15),
                         PhysicalLicenseVersion.VersionDoubleToDate(PhysicalLicenseVersion.VersionStringToDouble("2024.0515")));
            // A version such as 2024.0515 reads as year, then month and day; 1.000 falls back to
            // the default date.
            Assert.Equal(PhysicalLicenseVersion.DefaultVersionDate,
                         PhysicalLicenseVersion.VersionDoubleToDate(PhysicalLicenseVersion.VersionStringToDouble("1.000")));
        }
    }
}
