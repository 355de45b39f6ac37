/*
 * Checks how ApplicationPreloadConfig orders the licensed apps, chooses which to preload under a
 * memory limit, estimates virtual memory and writes its choices back to the registry. Each test
 * first builds a RunningApplications fixture, whose first argument is the power-on mode and whose
 * other arguments are the registry application list; the config is constructed inside it and reads
 * that state.
 */
using System.Linq;
using Agilent.SA.IACUI;
using Xsa.InstConfiguration;
using Xunit;

namespace ConfigureApplications.Tests
{
    public class ApplicationPreloadConfigTests
    {
        /// <summary>
        /// 1,073,741,824 bytes.
        /// </summary>
        private const long GiB = 1L << 30;
        /// <summary>
        /// Base of every memory estimate: an empty app list still yields this plus 150 MiB.
        /// </summary>
        private const long BaseInstrument = 2437477171;

        [Fact]
        public void RegistryOrderComesFirstWithThePowerOnAppAheadAndNewAppsPreloadedWhileTheyFit()
        {
            using (new RunningApplications("ADEMOD", "GONE,True", "SA,True", "RTSMONITOR,True"))
            {
                var config = new ApplicationPreloadConfig();

                // Trace: the power-on app ADEMOD comes first, then the registry entries in order
                // with GONE dropped as not installed, then BASIC, which is licensed but not in the
                // registry.
                Assert.Equal(new[] { "ADEMOD", "SA", "RTSMONITOR", "BASIC" }, config.OrderedLicensedApps);
                // IQ Analyzer is new and would take the estimate past the 12 GiB limit.
                Assert.Equal(new[] { "SA", "RTSMONITOR", "ADEMOD" }, config.PreloadApps);
                // The names straight from the registry list, kept even when the app, like GONE, is
                // not installed.
                Assert.Equal(new[] { "GONE", "SA", "RTSMONITOR" }, config.AppsInRegistry);
                // Installed internal apps include PULSEX, which is installed but not licensed.
                Assert.Equal(new[] { "ADEMOD", "BASIC", "PULSEX", "RTSMONITOR", "SA" }, config.InstalledInternalApps.Keys.OrderBy(k => k));
                Assert.Equal("ADEMOD", config.PowerOnMode);
            }
        }

        [Fact]
        public void AnUnknownPowerOnModeFallsBackToTheFirstPreloadedApp()
        {
            // GONE is not an installed app, and BASIC is listed with the False flag, so it is not
            // to be preloaded.
            using (new RunningApplications("GONE", "BASIC,False", "RTSMONITOR,True"))
            {
                var config = new ApplicationPreloadConfig();

                // With the power-on mode unknown, it becomes the first preloaded app: BASIC is
                // skipped for its False flag, leaving RTSMONITOR.
                Assert.Equal("RTSMONITOR", config.PowerOnMode);
                // BASIC still leads the licensed order, since that order follows the registry list
                // when no power-on app can go first.
                Assert.Equal(new[] { "BASIC", "RTSMONITOR" }, config.OrderedLicensedApps.Take(2));
            }
        }

        [Fact]
        public void MemoryFiguresFollowTheModelAndTheConfiguredAdjustment()
        {
            using (new RunningApplications())
            {
                // Variant swaps the closing appSettings tag for a new MemoryUpperLimitAdjustment
                // setting of -1 GiB followed by the tag, and Load applies that text.
                Shipped.Load(Shipped.Variant("</appSettings>", "<add key=\"MemoryUpperLimitAdjustment\" value=\"-1073741824\" /></appSettings>"));
                try
                {
                    var config = new ApplicationPreloadConfig();

                    // Trace: the 12 GiB limit plus the -1 GiB adjustment gives 11 GiB.
                    Assert.Equal(11 * GiB, config.GetVirtualMemoryUpperLimit());
                    // Mono has no WMI, so the machine counts as 4 GiB short of the standard 8 GiB.
                    Assert.Equal(7 * GiB, config.GetVirtualMemoryUpperLimitForSpeed());
                    // Trace: 2,437,477,171 + 5,368,709,120 + 536,870,912 = 8,343,057,203 bytes
                    // expected for SA, RTSMONITOR and GONE.
                    Assert.Equal(BaseInstrument + 5 * GiB + GiB / 2, config.GetTotalVirtualMemoryEstimate(new[] { "SA", "RTSMONITOR", "GONE" }.ToList()));
                    // An empty list does not give zero: the base plus 150 × 1,048,576 =
                    // 157,286,400 bytes.
                    Assert.Equal(BaseInstrument + (150L << 20), config.GetTotalVirtualMemoryEstimate(new System.Collections.Generic.List<string>()));
                }
                finally
                {
                    // Loads the unchanged configuration again so later tests do not see the
                    // adjustment.
                    Shipped.Load();
                }
            }
        }

        [Fact]
        public void WriteToRegistryRenamesLegacyNamesAndRecordsTheOverflow()
        {
            using (new RunningApplications("SA", "SA,True"))
            {
                var config = new ApplicationPreloadConfig();
                // Appends apps the preload list does not contain, two of them under names the
                // writer must rename.
                config.OrderedLicensedApps.AddRange(new[] { "GSM", "APD", "EMI" });
                config.PreloadApps.Remove("SA");

                config.WriteToRegistry();

                // The power-on app is written first with True even though it was removed from
                // PreloadApps.
                Assert.Equal("SA", RegHelper.PowerOnMode);
                Assert.Equal("SA,True", RegHelper.ApplicationList[0]);
                // GSM is written under the name EDGEGSM and EMI under its own; both get False
                // because neither is in PreloadApps.
                Assert.Equal(new[] { "EDGEGSM,False", "EMI,False" }, RegHelper.ApplicationList.Skip(RegHelper.ApplicationList.Length - 2));
                int overflow;
                // The overflow flag is read back from the CalenderData key; 0 means the preload
                // list fitted the memory limit.
                RegHelper.TryGetKeyValue(RegistryKeys.CalenderData, "PreloadVMOverflow", out overflow);
                Assert.Equal(0, overflow);

                // Three more preloaded apps push the estimate past the limit, so the next write
                // records 1.
                config.PreloadApps.AddRange(new[] { "BASIC", "RTSMONITOR", "ADEMOD" });
                config.WriteToRegistry();
                RegHelper.TryGetKeyValue(RegistryKeys.CalenderData, "PreloadVMOverflow", out overflow);
                Assert.Equal(1, overflow);
            }
        }
    }
}
