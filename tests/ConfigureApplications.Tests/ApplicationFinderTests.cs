/*
 * Checks the application finder through a RunningApplications fixture, which sets a power-on mode
 * and a registry application list, then exposes the finder and the catalog of licensed apps. The
 * first test compares what is installed with what reaches the catalog and the licensed order. The
 * second writes external-app entries under the Applications registry key before the fixture is
 * built, so the finder sees them at start, and removes the key tree and the temp module in finally
 * whatever the outcome. The third adds apps at run time from a config file and drives the
 * back-door license and UI-type checks.
 */
using System;
using System.IO;
using System.Linq;
using Agilent.Sa.SystemBase;
using Agilent.SA.InstInterfaces;
using Xsa.InstConfiguration;
using Xunit;

namespace ConfigureApplications.Tests
{
    public class ApplicationFinderTests
    {
        [Fact]
        public void FinderListsTheInstalledAppsAndCatalogsTheLicensedOnesInTheRegistryOrder()
        {
            // The first argument is the power-on mode and the rest are registry list entries in
            // "NAME,flag" form; the sorted-list check below expects the apps of these two entries,
            // IQAnalyzer then SpectrumAnalyzer, ahead of the other licensed apps.
            using (var apps = new RunningApplications("SA", "BASIC,True", "SA,True"))
            {
                var installed = apps.Finder.InstalledApplications;
                Assert.Equal(new[] { "AnalogDemod", "IQAnalyzer", "Monitor", "PulseAnalysis", "SpectrumAnalyzer" }, installed.Keys.OrderBy(k => k));
                // Backslashes in Codebase are turned into the platform separator before comparing,
                // so the check holds on either path style; the expected value ends in a separator,
                // so Codebase is the app's folder, not its executable.
                Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Applications", "Monitor") + Path.DirectorySeparatorChar,
                             installed["Monitor"].Codebase.Replace('\\', Path.DirectorySeparatorChar));
                Assert.Equal(new[] { "IQAnalyzer" }, installed["Monitor"].DependentApps.Cast<string>());
                // 4L << 30 is 4 × 1,073,741,824 = 4,294,967,296 bytes, i.e. 4 GiB.
                Assert.Equal(4L << 30, installed["Monitor"].EstimatedMemoryGrowth);

                // PulseAnalysis needs the PLS-OPT option, which nothing here licenses.
                Assert.Equal(new[] { "AnalogDemod", "IQAnalyzer", "Monitor", "SpectrumAnalyzer" }, apps.Catalog.Keys.Cast<string>().OrderBy(k => k));
                // Only the first two places are pinned; the other two licensed apps, AnalogDemod
                // and Monitor, follow in an order this test leaves open, so only the total of 4 is
                // checked for them.
                var sorted = apps.Finder.SortedLicensedApplications.Values.Select(a => a.Name).ToList();
                Assert.Equal(new[] { "IQAnalyzer", "SpectrumAnalyzer" }, sorted.Take(2));
                Assert.Equal(4, sorted.Count);
            }
        }

        [Fact]
        public void ExternalAppsComeFromTheRegistryWhenTheirModuleExists()
        {
            // GetTempFileName creates an empty file, so the ExternalModule path below names a file
            // that exists.
            string module = Path.GetTempFileName();
            var key = new Shipped.RegistryValues("Applications");
            try
            {
                RegHelper.SetKeyValue(RegistryKeys.Applications, "ExternalModule", module, "viewer");
                RegHelper.SetKeyValue(RegistryKeys.Applications, "ScpiName", "view", "viewer");
                RegHelper.SetKeyValue(RegistryKeys.Applications, "ScpiID", 77, "viewer");
                // "missing" gets a SCPI name but no ExternalModule value, and the finder is
                // expected to leave it out of the installed apps.
                RegHelper.SetKeyValue(RegistryKeys.Applications, "ScpiName", "GONE", "missing");
                // "unnamed" has a module but no ScpiName; the finder is expected to still list it,
                // with an empty SCPI name.
                RegHelper.SetKeyValue(RegistryKeys.Applications, "ExternalModule", module, "unnamed");
                using (var apps = new RunningApplications())
                {
                    ApplicationInfo viewer = apps.Finder.InstalledApplications["viewer"];
                    Assert.False(viewer.BuiltIn);
                    // The ScpiName was written as "view" and comes back upper-cased.
                    Assert.Equal("VIEW", viewer.ScpiName);
                    Assert.Equal(77, viewer.ApplicationID);
                    Assert.False(apps.Finder.InstalledApplications.ContainsKey("missing"));
                    Assert.Equal("", apps.Finder.InstalledApplications["unnamed"].ScpiName);
                    Assert.True(apps.Catalog.ContainsKey("viewer"));
                }
            }
            finally
            {
                // Passing false means DeleteSubKeyTree does not throw if the subtree is already
                // gone, so cleanup works even when the test failed before writing anything.
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(Shipped.RegistryRoot + "Applications", false);
                key.Dispose();
                File.Delete(module);
            }
        }

        [Fact]
        public void FinderAnswersByScpiNameIncludingTheOldNames()
        {
            // FindAppFromConfig reads AppName, ScpiName and ID from the assemblySettings section
            // of this file.
            string config = Path.Combine(Path.GetTempPath(), "Receiver.exe.config");
            File.WriteAllText(config, "<configuration><assemblySettings>" +
                "<add key=\"AppName\" value=\"Receiver\" /><add key=\"ScpiName\" value=\"EMI\" /><add key=\"ID\" value=\"12\" />" +
                "</assemblySettings></configuration>");
            try
            {
                using (var apps = new RunningApplications())
                {
                    ApplicationFinder finder = apps.Finder;
                    // Lower case and surrounding spaces still resolve, so the lookup trims the
                    // name and ignores case.
                    Assert.Equal("SpectrumAnalyzer", finder.GetAppNameByScpiName(" sa "));
                    Assert.Equal("PULSEX", finder.GetScpiLongNameByScpiName("pulse"));
                    // An unknown app name gives an empty string rather than null or an exception.
                    Assert.Equal("", finder.GetScpiLongNameByAppName("NoSuchApp"));

                    finder.FindAppFromConfig(config);
                    // The config's ScpiName is EMI, yet "RECeiver" resolves, so the lookup also
                    // accepts the app name, in any case.
                    Assert.Equal("Receiver", finder.GetAppNameByScpiName("RECeiver"));
                    Assert.Equal("EMI", finder.GetScpiLongNameByAppName("Receiver"));
                    // Codebase is the folder holding the config file; both sides are trimmed of
                    // trailing separators before they are compared.
                    Assert.Equal(Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar), finder.InstalledApplications["Receiver"].Codebase.TrimEnd('/'));

                    // A licensed app that comes at run time is sorted after those found at start.
                    finder.InstalledApplications.Remove("Monitor");
                    // Removing Monitor and reading its own config again makes it arrive as if
                    // found at run time, which is what the next check needs.
                    finder.FindAppFromConfig(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Applications", "Monitor", "Monitor.exe.config"));
                    Assert.Equal("Monitor", finder.SortedLicensedApplications.Values.Last().Name);

                    // The back door adds an installed app only while its license is valid.
                    finder.DeleteBackDoorLicensedSWApp("Monitor");
                    // Deleting the back-door license takes Monitor out of the catalog straight
                    // away.
                    Assert.False(apps.Catalog.ContainsKey("Monitor"));
                    finder.AddBackDoorLicensedSWApp("Monitor");
                    finder.AddBackDoorLicensedSWApp("PulseAnalysis");
                    Assert.True(apps.Catalog.ContainsKey("Monitor"));
                    Assert.False(apps.Catalog.ContainsKey("PulseAnalysis"));

                    // Monitor is not enabled until an IPresentation service of the WinForms UI
                    // type is registered.
                    Assert.False(finder.ApplicationEnabledForUiType("Monitor"));
                    InstrumentServiceProvider.AddService<IPresentation>(new XPresentation(UiType.WinForms));
                    Assert.True(finder.ApplicationEnabledForUiType("Monitor"));
                    // An app name the finder does not know is never enabled.
                    Assert.False(finder.ApplicationEnabledForUiType("NoSuchApp"));
                }
            }
            finally
            {
                File.Delete(config);
            }
        }
    }
}
