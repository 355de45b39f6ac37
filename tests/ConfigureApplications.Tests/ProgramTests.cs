/*
 * Drives the application configuration program end to end, through its window, its command line
 * and its single-instance lock. RunWindow starts Main on an STA thread, waits for the form to
 * appear, lets a test act on it, then closes it and waits for Main to end. Every control is read
 * or changed through Invoke on the form's thread. Window tests run inside a RunningApplications
 * block, whose arguments give the power-on mode and the "name,checked" list the window starts
 * from. Other tests run the built program as a separate process and read its output, or scan
 * /proc/locks for the lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Agilent.Sa.SystemBase;
using Agilent.SA.Forms;
using Agilent.SA.InstInterfaces;
using Agilent.SA.Utility;
using ListViewInUserControlTest;
using Xsa.InstConfiguration;
using Xunit;

namespace ConfigureApplications.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Runs Main on a thread of its own over the applications already built (Main then keeps
        /// the container it finds), and hands the window to the test, which works it through
        /// Invoke and closes it. Returns once Main has returned.
        /// </summary>
        private static void RunWindow(string[] args, Action<ConfigAppsForm> useWindow)
        {
            // Saved so the outer finally can restore it, whatever Main does with it.
            string directory = Environment.CurrentDirectory;
            Exception error = null;
            // Exceptions from Main are captured and asserted after the join, because a throw on
            // this thread would not fail the test from here.
            var main = new Thread(() =>
            {
                try { Agilent.SA.Utility.ConfigureApplications.Main(args); }
                catch (Exception e) { error = e; }
            });
            // Windows Forms needs a single-threaded apartment on the thread that runs the window.
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            try
            {
                // Stops waiting either when a created, visible form exists or when Main has
                // already ended; in the second case window is null and the assert shows the
                // captured error.
                RunningHandler.WaitFor(() => !main.IsAlive || Application.OpenForms.OfType<ConfigAppsForm>().Any(f => f.IsHandleCreated && f.Visible));
                ConfigAppsForm window = Application.OpenForms.OfType<ConfigAppsForm>().FirstOrDefault();
                Assert.True(window != null, "no window: " + error);
                try { useWindow(window); }
                finally
                {
                    // The window is closed only if the test left it open; Main is expected to
                    // return once it closes.
                    if (Application.OpenForms.OfType<ConfigAppsForm>().Contains(window))
                        window.Invoke(new Action(window.Close));
                }
                Assert.True(main.Join(TimeSpan.FromSeconds(10)));
                Assert.Null(error);
            }
            finally
            {
                Environment.CurrentDirectory = directory;
            }
        }

        private static T OnWindow<T>(Form window, Func<T> action)
        {
            // Runs the function on the form's UI thread and casts its boxed result back.
            return (T)window.Invoke(action);
        }

        private static IEnumerable<Control> ControlsOf(Control parent)
        {
            // Walks the control tree depth first, yielding each child before its own children.
            foreach (Control child in parent.Controls)
                foreach (Control control in new[] { child }.Concat(ControlsOf(child)))
                    yield return control;
        }

        private static void Click(Form window, string button)
        {
            // Single makes the test fail when no button, or more than one, carries that text.
            window.Invoke(new Action(() => ControlsOf(window).OfType<Button>().Single(b => b.Text == button).PerformClick()));
        }

        /// <summary>Each row as "title|scpi name|id|MBytes|checked".</summary>
        private static string[] Rows(Form window)
        {
            return OnWindow(window, () => ControlsOf(window).OfType<ListViewEx>().Single().Items.Cast<ListViewItem>()
                .Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text)) + "|" + i.Checked).ToArray());
        }

        private static void Check(Form window, string scpiName, bool check)
        {
            // Rows are matched by their second column, which holds the scpi name.
            window.Invoke(new Action(() => ControlsOf(window).OfType<ListViewEx>().Single().Items.Cast<ListViewItem>()
                .Single(i => i.SubItems[1].Text == scpiName).Checked = check));
        }

        /// <summary>Selects the one row, as a click on it does.</summary>
        private static void Select(Form window, int row)
        {
            window.Invoke(new Action(() =>
            {
                ListViewEx list = ControlsOf(window).OfType<ListViewEx>().Single();
                // Cleared first so that only the given row ends up selected.
                list.SelectedItems.Clear();
                list.Items[row].Selected = true;
            }));
        }

        private static string Banner(Form window)
        {
            // The chart's banner holds the memory warning the tests check; an empty string means
            // no warning.
            return OnWindow(window, () => ControlsOf(window).OfType<SimpleBarChart>().Single().Banner);
        }

        [Fact]
        public void WindowListsTheLicensedAppsAndFollowsEveryEdit()
        {
            using (new RunningApplications("SA", "SA,True", "BASIC,True", "RTSMONITOR,False", "ADEMOD,False"))
            {
                RunWindow(new string[0], window =>
                {
                    // Rows follow the order of the list given above, and only SA, the power-on
                    // mode given first, has an asterisk after its title.
                    Assert.Equal(new[] { "Spectrum Analyzer*|SA|1|1024|True", "IQ Analyzer (Basic)|BASIC|8|1536|True",
                                         "Real-Time Spectrum Monitor|RTSMONITOR|9|4096|False", "Analog Demod|ADEMOD|234|3584|False" }, Rows(window));
                    Assert.Equal("Configure Applications", OnWindow(window, () => window.Text));
                    Assert.Equal("", Banner(window));

                    Click(window, "Select All");
                    // With all four checked, the banner warns of memory and OK is disabled.
                    Assert.Equal("Out Of Memory", Banner(window));
                    Assert.False(OnWindow(window, () => ControlsOf(window).OfType<Button>().Single(b => b.Text == "OK").Enabled));

                    Click(window, "Deselect All");
                    // Deselect All leaves the first row, SA, checked.
                    Assert.Equal(new[] { true, false, false, false }, Rows(window).Select(r => r.EndsWith("True")));

                    // Checking the monitor checks the IQ analyzer it depends on; the power-on app stays checked.
                    Check(window, "RTSMONITOR", true);
                    Check(window, "SA", false);
                    Assert.Equal(new[] { true, true, true, false }, Rows(window).Select(r => r.EndsWith("True")));
                    Assert.Equal("Risk of Measurement Slowdown", Banner(window));

                    Check(window, "ADEMOD", true);
                    Check(window, "BASIC", false);
                    // Checking the demod as well raises the banner to risk of out of memory.
                    Assert.Equal("Risk of Out of Memory", Banner(window));
                });
            }
        }

        [Fact]
        public void ApplyWritesTheOrderAndChecksThatTheNextStartShowsAndCancelWritesNothing()
        {
            using (new RunningApplications("SA", "SA,True", "BASIC,True", "RTSMONITOR,False", "ADEMOD,False"))
            {
                RunWindow(new string[0], window =>
                {
                    // Row 3 is ADEMOD; moving it up puts it above RTSMONITOR, and Apply writes
                    // that order with its checks.
                    Select(window, 3);
                    Click(window, "Move Up");
                    Check(window, "ADEMOD", true);
                    Click(window, "Apply");
                });
                // Read after Main has returned: the list follows window order with each check
                // state, and the power-on mode is unchanged.
                Assert.Equal(new[] { "SA,True", "BASIC,True", "ADEMOD,True", "RTSMONITOR,False" }, RegHelper.ApplicationList);
                Assert.Equal("SA", RegHelper.PowerOnMode);

                // A second run must show the saved order and checks.
                RunWindow(new string[0], window =>
                {
                    Assert.Equal(new[] { "SA", "BASIC", "ADEMOD", "RTSMONITOR" }, Rows(window).Select(r => r.Split('|')[1]));
                    Assert.Equal(new[] { true, true, true, false }, Rows(window).Select(r => r.EndsWith("True")));
                    Select(window, 1);
                    Click(window, "Move Down");
                    Check(window, "RTSMONITOR", true);
                    Click(window, "Cancel");
                });
                // Cancel leaves the list exactly as the first run wrote it.
                Assert.Equal(new[] { "SA,True", "BASIC,True", "ADEMOD,True", "RTSMONITOR,False" }, RegHelper.ApplicationList);
            }
        }

        [Fact]
        public void TitleOptionSwitchesToTheModelsFamilyAndShowsItsName()
        {
            using (new RunningApplications())
            {
                // The prebuilt container skips the default power-on mode that building one writes.
                using (var regKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(Shipped.RegistryRoot + "Application.Config.TRX-B"))
                    regKey.SetValue("PowerOnMode", "SA");
                // The part after the slash does not appear in the title; model M9420A selects the
                // TRX-B configuration.
                RunWindow(new[] { "-t:M9420A/extra" }, window =>
                {
                    Assert.Equal("Configure Applications - M9420A", OnWindow(window, () => window.Text));
                    Assert.Equal("TRX-B", xSAConfiguration.Instance.CurrentProcessConfigName);
                });
                Shipped.Load();
            }
        }

        [Fact]
        public void WaitWindowClosesWhenTheApplicationsAreBuilt()
        {
            using (new RunningHandler())
            {
                try
                {
                    bool built = false;
                    // The thread is a background STA thread, so a wait window that never closes
                    // cannot keep the test process alive, and the join bounds the wait at 30
                    // seconds.
                    var waiting = new Thread(() => built = Agilent.SA.Utility.ConfigureApplications.CreateApplicationContainerEquivalent(true)) { IsBackground = true };
                    waiting.SetApartmentState(ApartmentState.STA);
                    waiting.Start();
                    Assert.True(waiting.Join(TimeSpan.FromSeconds(30)), "the wait window stays open");
                    Assert.True(built);
                }
                finally
                {
                    // The service registrations are cleared so that later tests do not find this
                    // container or finder.
                    Agilent.SA.Utility.ConfigureApplications.CleanupLicenseProvider();
                    InstrumentServiceProvider.AddService<IApplicationContainer>(null);
                    InstrumentServiceProvider.AddService<IApplicationFinder>(null);
                }
            }
        }

        /// <summary>Runs the program as a user does from a terminal and returns what it prints.</summary>
        private static string RunProgram(string argument)
        {
            // Started without the shell so that standard output can be redirected and read.
            var start = new ProcessStartInfo("mono", "ConfigureApplications.exe " + argument)
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // MONO_IOMAP=all makes mono ignore path case and separator differences when it opens
            // files.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process program = Process.Start(start))
            {
                // Output is read to the end before waiting, so a full pipe cannot stall the child
                // process.
                string output = program.StandardOutput.ReadToEnd();
                Assert.True(program.WaitForExit(60000));
                Assert.Equal(0, program.ExitCode);
                return output;
            }
        }

        [Fact]
        public void CompareOptionPrintsTheThreeSortedListsHelpPrintsTheUsageAndAnUnknownOneNothing()
        {
            using (new RunningApplications("SA", "SA,True", "GONE,False", "ADEMOD,True"))
            {
                // Lines are split on newline, trimmed, and stripped of blank ones, so line endings
                // do not matter.
                string[] lines = RunProgram("-c").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).ToArray();

                // Each list is sorted by name; GONE appears only in the registry list, and PULSEX
                // is found in the folder but is not licensed.
                Assert.Equal(new[] { "Apps that were found in Applications folder:", "ADEMOD, BASIC, PULSEX, RTSMONITOR, SA",
                                     "Apps that were found in Applications folder AND were licensed:", "ADEMOD, BASIC, RTSMONITOR, SA",
                                     "Apps that were found in registry:", "ADEMOD, GONE, SA" }, lines);
            }
            Assert.Contains("Usage: ConfigureApplication.exe [-c][-h]", RunProgram("-h"));
            // An unrecognized option prints nothing and still exits with 0.
            Assert.Equal("", RunProgram("/x").Trim());
        }

        /// <summary>Whether this process holds a POSIX lock, as the single-instance lock is.</summary>
        private static bool HoldsALock()
        {
            string pid = Process.GetCurrentProcess().Id.ToString();
            // The fifth field of a /proc/locks line is the id of the owning process.
            return File.ReadAllLines("/proc/locks").Any(l => l.Contains("POSIX") && l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[4] == pid);
        }

        [Fact]
        public void AnUnknownArgumentAndMissingServicesReleaseTheSingleInstanceLock()
        {
            string directory = Environment.CurrentDirectory;
            // A Windows Forms timer ticks only while a message loop runs on this thread, as it
            // does while Main shows its box.
            using (new Shipped.RegistryValues("System", Shipped.SystemValues))
            using (var closer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                try
                {
                    // Here Main runs on the test thread itself, and after it returns no lock may
                    // be held.
                    Agilent.SA.Utility.ConfigureApplications.Main(new[] { "/x" });
                    Assert.False(HoldsALock());

                    // A service that does not run: the timer closes the "Check Services" box and Main returns.
                    Shipped.Load(Shipped.Variant("isSecureStorageInitialized=\"false\"", "isSecureStorageInitialized=\"true\"",
                                                 "value=\"60\"", "value=\"2\"", "value=\"1000\"", "value=\"10\""));
                    // Closes every open form, the services box among them, every 100 ms.
                    closer.Tick += (s, e) => { foreach (Form box in Application.OpenForms.Cast<Form>().ToArray()) box.Close(); };
                    closer.Start();
                    Agilent.SA.Utility.ConfigureApplications.Main(new[] { "-h" });
                    Assert.False(HoldsALock());
                }
                finally
                {
                    Environment.CurrentDirectory = directory;
                    // Runs whether or not the asserts pass, so the variant loaded above does not
                    // reach later tests.
                    Shipped.Load();
                }
            }
        }
    }
}
