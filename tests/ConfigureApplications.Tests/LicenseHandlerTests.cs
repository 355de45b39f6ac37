/*
 * Drives the license handler through a RunningHandler fixture, which builds the handler over a
 * store folder and can load the application licenses. The tests cover start-up with and without a
 * working store, app licenses valid only through their own rules, license files written to and
 * removed from the store, diagnostic and service licenses, listings, and subscriber events. Many
 * changes reach the handler's cache after the call returns, so most checks first wait with
 * RunningHandler.WaitFor on a condition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Agilent.SA.InstInterfaces;
using Agilent.SA.LicenseCommonInterfaces;
using Agilent.SA.LicenseHandlerInterfaces;
using Agilent.SA.LogicalLicenseInterfaces;
using Agilent.SA.PhysicalLicenseInterfaces;
using Agilent.SA.PhysicalLicenses;
using Agilent.SA.SystemApplication;
using Keysight.Ccl.Licensing.Api.Full;
using Xunit;

namespace ConfigureApplications.Tests
{
    public class LicenseHandlerTests
    {
        /// <summary>
        /// The option that PulseAnalysis depends on in these tests, as a feature and version key.
        /// </summary>
        private static readonly PhysicalLicenseKey PulseOption = new PhysicalLicenseKey("PLS-OPT", "1.000");
        private static readonly IPhysicalLicenseCreationInfo PulseOptionInfo =
            new PhysicalLicenseCreationInfo("PLS-OPT", "1.000", "", EnablesUiType.NoUserInterface, PhysicalLicenseOS.All, null);

        [Fact]
        public void StartUpBuildsEverySourceAndInitializesTheHardwareLicenses()
        {
            // Even with instrumentUp false the handler is expected to report a connection to the
            // license service after start-up.
            using (var run = new RunningHandler(instrumentUp: false))
            {
                ILicenseHandler handler = run.Handler;
                handler.InitializeHardwareLicenses();
                // After hardware licenses are initialized and physical licenses set, both lists
                // are expected to be empty on this machine.
                handler.SetPhysicalLicenses(true);

                Assert.True(handler.ConnectedToLicenseService);
                Assert.Empty(handler.GetInstalledPhysicalLicenseList(true));
                Assert.Empty(handler.GetPhysicalLicenseList());
            }
        }

        [Fact]
        public void AStoreThatCannotOpenLeavesTheOtherSourcesWorking()
        {
            // The store path is put under an existing file, so its folder cannot be made and the
            // store fails to open.
            string file = Path.GetTempFileName();
            try
            {
                using (var run = new RunningHandler(storeFolder: Path.Combine(file, "Licenses")))
                {
                    ILicenseHandler handler = run.Handler;
                    handler.InitializeHardwareLicenses();

                    // A store that failed to open is reported as not connected, while the listings
                    // still answer with empty results instead of throwing.
                    Assert.False(handler.ConnectedToLicenseService);
                    Assert.Empty(handler.GetInstalledPhysicalLicenseList(true));
                    Assert.Empty(handler.GetServiceList());
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void AppLicensesAreValidOnlyThroughTheirOwnRule()
        {
            using (var run = new RunningHandler())
            {
                ILicenseHandler handler = run.Handler;
                // App licenses must be loaded before the validity queries below.
                run.LoadAppLicenses();

                Assert.Equal(new[] { "AnalogDemod", "IQAnalyzer", "Monitor", "PulseAnalysis", "SpectrumAnalyzer" }, handler.GetLicenseList());
                Assert.True(handler.IsValid("SpectrumAnalyzer"));
                Assert.True(handler.IsValid("IQAnalyzer"));
                // Monitor is valid at version 1.000 but not at 2.000.
                Assert.True(handler.IsValid("Monitor", "1.000"));
                Assert.False(handler.IsValid("Monitor", "2.000"));
                Assert.True(handler.IsValid("AnalogDemod"));
                // PulseAnalysis is invalid because nothing installs or validates PLS-OPT.
                Assert.False(handler.IsValid("PulseAnalysis"));
                Assert.False(handler.IsValid("Unknown"));

                ILogicalLicenseInfo info = handler.GetLicenseInfo("PulseAnalysis");
                // The license's Id, PULSE, differs from the app name used to look it up.
                Assert.Equal("PULSE", info.Id);
                Assert.IsAssignableFrom<IAppInfoLogicalLicense>(info);
                Assert.Null(handler.GetLicenseInfo("Unknown"));

                Assert.False(handler.IsLicenseInstalled("PLS-OPT", "1.000"));
                Assert.False(handler.IsLicenseInstalled(PulseOptionInfo, false));
                // A key the handler has never seen makes GetPhysicalLicenseState throw
                // KeyNotFoundException, while IsLicenseInstalled simply returns false.
                Assert.Throws<KeyNotFoundException>(() => handler.GetPhysicalLicenseState(PulseOption));
            }
        }

        [Fact]
        public void InstalledLicenseFilesReachTheCacheButTheStoreNeverValidatesThem()
        {
            using (var run = new RunningHandler())
            {
                ILicenseHandler handler = run.Handler;
                run.LoadAppLicenses();
                // Each feature is stored in a file named by its feature and version.
                string filed = Path.Combine(run.StoreFolder, "PLS-OPT 1.000.lic");

                // The reply gives signature, expiry date and serial number; the handler writes a
                // FEATURE line with the name upper-cased, 12/31/2099 as 31-dec-2099 and the host
                // ID after VDH=T.
                Assert.True(handler.InstallLicenseFile("pls-opt", "ABCD EFGH IJKL MNOP, 12/31/2099, SN=US1234"));
                RunningHandler.WaitFor(() => handler.IsLicenseInstalled(PulseOptionInfo, false));
                string text = File.ReadAllText(filed);
                // The regex turns each continuation break (space, backslash, optional CR, LF, tab)
                // into one space, so the comparison does not depend on how the line was wrapped.
                Assert.Equal("FEATURE PLS-OPT agilent 1.000 31-dec-2099 uncounted HOSTID=VDH=T" + handler.GetHostId()
                             + " SN=US1234 TS_OK SIGN=\"ABCD EFGH IJKL MNOP\"", Regex.Replace(text, @" \\\r?\n\t", " "));
                // The file is installed but its state becomes Invalid, so asking for
                // installed-and-valid gives false and the app stays invalid.
                RunningHandler.WaitFor(() => handler.GetPhysicalLicenseState(PulseOption) == PhysicalLicenseState.Invalid);
                Assert.False(handler.IsLicenseInstalled(PulseOptionInfo, true));
                Assert.False(handler.IsValid("PulseAnalysis"));

                // Removing by name deletes the file at once, before the cache catches up.
                Assert.True(handler.RemoveLicenseFile("PLS-OPT"));
                Assert.False(File.Exists(filed));
                RunningHandler.WaitFor(() => !handler.IsLicenseInstalled(PulseOptionInfo, false));

                var optionInfo = new PhysicalLicenseCreationInfo("LHB-OPT", "1.000", "", EnablesUiType.NoUserInterface, PhysicalLicenseOS.All, null);
                string optionFiled = Path.Combine(run.StoreFolder, "LHB-OPT 1.000.lic");
                // One text holding two FEATURE lines is split into one file per feature.
                Assert.True(handler.InstallLicenseFile(text + Environment.NewLine + text.Replace("PLS-OPT", "LHB-OPT")));
                RunningHandler.WaitFor(() => File.Exists(filed) && File.Exists(optionFiled)
                                             && handler.IsLicenseInstalled(PulseOptionInfo, false) && handler.IsLicenseInstalled(optionInfo, false));
                // The PLS-OPT file holds exactly the text it was installed from.
                Assert.Equal(text, File.ReadAllText(filed));
                // Removing through the key overload leaves the other feature's file alone.
                Assert.True(handler.RemoveLicenseFile(PulseOption));
                RunningHandler.WaitFor(() => !handler.IsLicenseInstalled(PulseOptionInfo, false));
                Assert.Equal(new[] { optionFiled }, Directory.GetFiles(run.StoreFolder));
                Assert.True(handler.IsLicenseInstalled(optionInfo, false));
                Assert.True(handler.RemoveLicenseFile("LHB-OPT"));
                Assert.Empty(Directory.GetFiles(run.StoreFolder));
            }
        }

        [Fact]
        public void ListingsShowNoInvalidLicense()
        {
            // The version field carries the AUS date, read back below as 15 May 2024.
            const string aus = "FEATURE AUS agilent 202405.15 permanent uncounted HOSTID=VDH=X TS_OK SIGN=\"1234\"";
            using (var run = new RunningHandler(true, null, aus))
            {
                ILicenseHandler handler = run.Handler;
                handler.InitializeHardwareLicenses();
                run.LoadAppLicenses();

                // The AUS license is left out of every listing, as it is not valid.
                Assert.Empty(handler.GetInstalledPhysicalLicenseList(true));
                Assert.Empty(handler.GetInstalledDiagPhysicalLicenseList());
                Assert.Equal("", handler.GetHardwareOptionList(true));
                // The info string is feature, version and an empty trailing field, given here for
                // options that are not installed.
                Assert.Equal("PLS-OPT,1.000,", handler.GetPhysicalLicenseInfo("PLS-OPT"));
                Assert.Equal("AUS,1.000,", handler.GetPhysicalLicenseInfo("AUS"));
                // No metadata was set up for these tests, so no description is found.
                Assert.Null(handler.GetDescription("PLS-OPT"));
                Assert.Equal(AgilentLicenseProvider.HostId, handler.GetHostId());
                Assert.Equal("N9030B", handler.GetModelNumber());
                Assert.Equal(SystemInfo.FirmwareLevel, handler.FwVersion);
                Assert.Equal(new DateTime(2024, 5, 15), handler.GetAusDate());
            }
        }

        [Fact]
        public void AServiceLicenseNeedsTheAuthenticationCode()
        {
            using (var run = new RunningHandler())
            {
                ILicenseHandler handler = run.Handler;
                run.LoadAppLicenses();
                // A challenge is generated before the codes below are checked against it.
                handler.GetServiceChallengeCode();

                // A numeric but wrong code throws with the message and SCPI command-error status
                // checked next; disabling fails the same way.
                var enable = Assert.Throws<InstrumentException>(() => handler.EnableService("PLS-OPT", "12345"));
                Assert.Equal("Invalid authentication code", enable.Message);
                Assert.Equal(ScpiStatusNumber.CommandError, enable.StatusNumber);
                Assert.Throws<InstrumentException>(() => handler.DisableService("PLS-OPT", "12345"));
                // A code that is not a number returns without throwing, and still enables nothing.
                handler.EnableService("PLS-OPT", "not a code");

                Assert.Empty(handler.GetServiceList());
                Assert.False(handler.IsServiceEnabled("PLS-OPT"));
                Assert.False(handler.IsValid("PulseAnalysis"));
            }
        }

        [Fact]
        public void ADiagLicenseOnTheOptionMakesItsAppValidUntilRemoved()
        {
            using (var run = new RunningHandler())
            {
                ILicenseHandler handler = run.Handler;
                run.LoadAppLicenses();
                int changes = 0;
                // Counts change notices for the PulseAnalysis license.
                handler.Subscribe("PulseAnalysis", (s, e) => changes++);

                // A diagnostic license on PLS-OPT is enough to make PulseAnalysis valid.
                handler.InstallDiagLicenseFile("PLS-OPT");
                RunningHandler.WaitFor(() => handler.IsValid("PulseAnalysis"));
                // Diagnostic info has a third field of twelve zeros, where the ordinary info
                // leaves it empty.
                Assert.Equal("PLS-OPT,1.000,000000000000", handler.GetDiagPhysicalLicenseInfo("PLS-OPT"));
                Assert.Equal("PLS-OPT", handler.GetDiagLicenseFeatureList());
                // The diagnostic license is held as valid and non-floating.
                Assert.Equal(PhysicalLicenseState.ValidNonFloat, handler.GetPhysicalLicenseState(PulseOption));

                handler.RemoveDiagLicenseFile("PLS-OPT");
                RunningHandler.WaitFor(() => !handler.IsValid("PulseAnalysis"));
                Assert.Equal("", handler.GetDiagPhysicalLicenseInfo("PLS-OPT"));
                Assert.Equal("", handler.GetDiagLicenseFeatureList());

                // HandleDiagLicenseFile with true installs and with false removes, like the two
                // calls above.
                handler.HandleDiagLicenseFile("PLS-OPT", true);
                RunningHandler.WaitFor(() => handler.IsValid("PulseAnalysis"));
                handler.HandleDiagLicenseFile("PLS-OPT", false);
                RunningHandler.WaitFor(() => !handler.IsValid("PulseAnalysis"));
                // Each of the four installs and removals flips validity once, giving 4 notices.
                Assert.Equal(4, changes);
            }
        }

        [Fact]
        public void SubscribersHearTheChangesTheyAskedFor()
        {
            using (var run = new RunningHandler())
            {
                ILicenseHandler handler = run.Handler;
                run.LoadAppLicenses();
                var group = new List<PhysicalLicenseEventType>();
                var one = new List<PhysicalLicenseEventType>();
                var all = new List<PhysicalLicenseEventType>();
                int rollbacks = 0;
                PhysicalLicenseChangeEventDelegate toOne = (key, args) => one.Add(args.EventType);
                PhysicalLicenseChangeEventDelegate toAll = (key, args) => all.Add(args.EventType);
                EventHandler toRollback = (s, e) => rollbacks++;

                // The lower-case stem "pls" matches PLS-OPT by StemId; the callback takes a lock
                // because it may run on another thread.
                handler.SubscribeToPhysicalLicenseGroup("pls", GroupByEnum.StemId, (id, key, license, type) => { lock (group) group.Add(type); });
                handler.InstallDiagLicenseFile("PLS-OPT");
                // Waiting for Added before the other subscriptions keeps that event out of their
                // lists, so each sees only the Invalidated below.
                RunningHandler.WaitFor(() => { lock (group) return group.Contains(PhysicalLicenseEventType.Added); });

                handler.SubscribeToPhysicalLicense(PulseOption, toOne);
                handler.SubscribeToAllPhysicalLicenses(toAll);
                handler.SubscribeToTimeRollbackedEvent(toRollback);
                // These asserts follow without WaitFor, so they expect the Invalidated events and
                // the rollback notice to have arrived when the calls return.
                handler.RemoveDiagLicenseFile("PLS-OPT");
                // OnTimeRollbackDetected is called on the fixture's handler object directly, not
                // through ILicenseHandler.
                run.Handler.OnTimeRollbackDetected();
                Assert.Equal(PhysicalLicenseEventType.Invalidated, Assert.Single(one));
                Assert.Equal(PhysicalLicenseEventType.Invalidated, Assert.Single(all));
                Assert.Equal(1, rollbacks);

                // After unsubscribing, a new install and another rollback must leave every count
                // unchanged.
                handler.UnSubscribeFromPhysicalLicense(PulseOption, toOne);
                handler.UnSubscribeFromAllPhysicalLicenses(toAll);
                handler.UnSubscribeFromTimeRollbackedEvent(toRollback);
                handler.InstallDiagLicenseFile("PLS-OPT");
                run.Handler.OnTimeRollbackDetected();
                Assert.Single(one);
                Assert.Single(all);
                Assert.Equal(1, rollbacks);
            }
        }
    }
}
