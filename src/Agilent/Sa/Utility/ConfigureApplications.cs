#region using

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Diagnostics;

using Xsa.InstConfiguration;
using Keysight.SA.InstConfInterfaces;

using System.Threading;
using Agilent.Sa.SystemBase;
using Agilent.SA.InstInterfaces;
using Agilent.SA.LicenseHandlerFactory;
using Agilent.SA.LicenseHandlerInterfaces;
using Agilent.SA.Serialize;
using Agilent.SA.SystemApplication;
using Agilent.SA.SystemInternal;
using Agilent.SA.Utils;
using Agilent.SA.IAC;
#endregion

namespace Agilent.SA.Utility
{
    public static class ConfigureApplications
    {
        #region Local members
        /// <summary>
        /// Assigned in CreateApplicationContainerWork once the license services are registered. It
        /// stays null if that work never reached the assignment, so CleanupLicenseProvider checks
        /// it first.
        /// </summary>
        private static ILicenseHandler _licenseHandler = null;
        /// <summary>
        /// Holds the text after the -t: switch, already lower-cased by GetOption. Example: argument
        /// "/t:abc/def" gives "abc/def", and Main takes "abc" as the model number.
        /// </summary>
        private static string _extraTitle = null;

        /// <summary>
        /// Matches CreateApplicationContainerWork so that work can run through BeginInvoke while a
        /// wait form pumps messages.
        /// </summary>
        private delegate bool CreateApplicationContainerDelegate();

        /// <summary>
        /// Chosen by GetOption. Unknown is only its starting value and is never acted on, because
        /// GetOption returns false whenever no other value is set.
        /// </summary>
        private enum actionType
        {
            NormalGUI,
            CompareRegistryAndApplicationsFolder,
            Help,
            Unknown,
            ChangedTitleGUI
        }
        #region for Console
        /// <summary>
        /// True between a successful AttachConsole and a successful FreeConsole. Both console
        /// helpers check it, so attach and detach are not repeated.
        /// </summary>
        private static bool _attached = false;
        /// <summary>
        /// The Win32 value that tells AttachConsole to use the console of the parent process.
        /// </summary>
        private const int ATTACH_PARENT_PROCESS = -1;
        private const int ERROR_ACCESS_DENIED = 5;
        private const int ERROR_INVALID_HANDLE = 6;
        private const int ERROR_GEN_FAILURE = 31;
        private const int ERROR_INVALID_PARAMETER = 87;

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report the failure code shown in the error
        /// message box.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool AttachConsole(int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool FreeConsole();
        #endregion for Console

        #endregion Local members

        /// <summary>
        /// Windows Forms requires a single-threaded apartment on the UI thread for dialogs and
        /// message boxes.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Must run before the next line: it registers the IPresentation service that
            // SafeGetService reads there.
            IxSAConfiguration config = LoadXSAConfiguration();

            //--- UiType.Winform or UiType.WPF
            UiType uiType = InstrumentServiceProvider.SafeGetService<IPresentation>().CurrentPresentation;

            { // Since we don't use indeterminate progress bar (due to problems in proxy classes or marshaling for sopeId),
                //   we can change current directory freely.
                string exedir = Application.StartupPath;
                // Makes relative paths resolve against the executable's folder, whatever folder
                // the tool was started from.
                Environment.CurrentDirectory = exedir;
            }

            // Must run before any window or message box is created for visual styles to apply.
            Application.EnableVisualStyles();
            Application.DoEvents();

            #region Sanity check if ConfigureApplications is already running

            if (SingleApplication.IsAlreadyRunning())
            {
                MessageBox.Show("An instance of ConfigureApplications.exe is already running. " + Environment.NewLine +
                    "Please exit that instance to start another instance.", "Configure Applications", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                SingleApplication.ReleaseSingleInstance();
                return;
            }
            #endregion

            #region Sanity check if xSA.exe is running at the same time when T/R module is invoking ConfigApps

            // Refuses to run beside the main xSA process. The advice text follows the UI type: WPF
            // gets "close it", and anything else is pointed at the in-instrument menu.
            if (SingleApplication.AreAnyRunning("Agilent.SA.xSA.exe"))
            {
                var msg = string.Format("An instance of {0} is running.", "Agilent.SA.xSA.exe");
                string advice;
                switch (uiType)
                {
                    case UiType.WPF:
                        advice = "Close it and run ConfigureApplications again.";
                        break;
                    // UiType.WinForms case
                    default:
                        advice = "Use [System] -> Power On -> Configure Applications menu instead.";
                        break;
                }
                MessageBox.Show(msg + Environment.NewLine + advice, "Configure Applications", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                SingleApplication.ReleaseSingleInstance();
                return;
            }
            #endregion

            actionType action;
            object details;
            // Rejected arguments, for example two or more of them, end the run without any
            // message.
            if (!GetOption(args, out action, out details))
            {
                SingleApplication.ReleaseSingleInstance();
                return;
            }

            try
            {
                // Blocks until required services are available. If they are missing, the exception
                // is logged and the tool exits before any license handler exists.
                RequiredServicesChecker.WaitUntilReady();
            }
            catch (RequiredServicesMissingException e)
            {
                MessageLogger.Instance.PublishException("ConfigureApplications.Main()", e);
                SingleApplication.ReleaseSingleInstance();
                return;
            }

            // Only the branches that build a container set this, so the Help path never touches
            // the license handler.
            bool releaseLicenseLock = false;
            bool doShow;
            switch (action)
            {
                case actionType.NormalGUI:
                    releaseLicenseLock = true;
                    doShow = CreateApplicationContainerEquivalent();
                    // Application.Run blocks until the form closes, then Main continues to
                    // cleanup.
                    if (doShow) Application.Run(new ConfigAppsForm(string.Empty));
                    break;
                case actionType.CompareRegistryAndApplicationsFolder:
                    releaseLicenseLock = true;
                    doShow = CreateApplicationContainerEquivalent();
                    if (doShow)
                    {
                        // The form is shown without a message loop. PerformComparison reads its
                        // lists and Main then goes straight on to cleanup and exit.
                        ConfigAppsForm form = new ConfigAppsForm(string.Empty);
                        form.Show();
                        PerformComparison(form);
                    }
                    break;
                case actionType.Help:
                    ShowUsage();
                    break;
                case actionType.ChangedTitleGUI:
                    releaseLicenseLock = true;

                    var modelname = string.Empty;
                    if (!string.IsNullOrEmpty(_extraTitle))
                    {
                        // Change ConfigurationManager
                        var family = ProductNames.GetProductFamilyFromModelNumber(_extraTitle.Split(new[] { '/' })[0],
                                                                                  RegAndConfigHelper.OnProductNameValueAccessError);
                        if (xSAConfiguration.MaintenanceInstance.FamilyConfigs.ContainsKey(family))
                        {
                            // Switches to the first configuration of that family whose hardware is
                            // not marked NotInstalled. The break stops after that first match, and
                            // if none matches the current configuration is kept.
                            foreach (var process in
                                from d in xSAConfiguration.MaintenanceInstance.Configs.Values
                                    where (d.ProductFamily == family) && (d.HWStatus != HWStatusEnum.NotInstalled)
                                    select d)
                            {
                                RegAndConfigHelper.StaticReset();  // for Application.Config.<Process> in the restored app registry
                                xSAConfiguration.MaintenanceInstance.SetCurrentProcessConfig(process.ConfigurationName);
                                break;
                            }
                        }

                        // For Modelname shown in pre-2014 UI 
                        modelname = ProductNames.GetModelNameFromModelNumber(_extraTitle.Split(new[] { '/' })[0],
                                                                                  RegAndConfigHelper.OnProductNameValueAccessError);
                    }

                    // Built after any configuration switch, so the hardware-status and license
                    // checks in CreateApplicationContainerWork see the newly selected process
                    // configuration.
                    doShow = CreateApplicationContainerEquivalent();
                    if (doShow) Application.Run(new ConfigAppsForm(modelname));
                    break;
            }

            if (releaseLicenseLock)
            {
                // Disposes the license handler created by the container work, if any, before the
                // single-instance lock is released.
                CleanupLicenseProvider();
            }

            SingleApplication.ReleaseSingleInstance();
        }

        /// <summary>
        /// In additional to LoadXSAConfiguration(), initialize adding services if possible
        /// </summary>
        public static IxSAConfiguration LoadXSAConfiguration(string configuration = null)
        {
            // Returns the registered configuration if there is one. Otherwise it registers the
            // already loaded instance or creates one, then reads it back through SafeGetService.
            IxSAConfiguration config = InstrumentServiceProvider.GetService<IxSAConfiguration>();
            if (config == null)
            {
                if (xSAConfiguration.IsLoaded)
                {
                    InstrumentServiceProvider.AddService<IxSAConfiguration>(xSAConfiguration.Instance);
                }
                else
                {
                    xSAConfiguration.CreateInstance(configuration, null, true);
                }
                config = InstrumentServiceProvider.SafeGetService<IxSAConfiguration>();
            }
            // Usage of CCL_CM (in paritcular, without launching xSA.exe, such as ChannelManager.exe)
            //  does not add this service
            IPresentation presentation = InstrumentServiceProvider.GetService<IPresentation>();
            if (presentation == null)
            {
                var hostDisplay = string.Empty;
                if (string.IsNullOrEmpty(hostDisplay))
                {
                    // A SASSI front panel always gets "WpfXA"; otherwise the model number's
                    // default host display decides.
                    if (LauncherUtils.IsSassiFp()) hostDisplay = "WpfXA";
                    else hostDisplay = ProductNames.GetDefaultHostDisplay(xSAConfiguration.Instance.ModelNumber);
                }
                // "XA", "xa" or "WinformsXA" (in any letter case) select WinForms. Every other
                // value, including "WpfXA", selects WPF.
                var ui = hostDisplay == "XA" || hostDisplay == "xa" || hostDisplay.Equals("WinformsXA", StringComparison.InvariantCultureIgnoreCase) ? UiType.WinForms : UiType.WPF;
                InstrumentServiceProvider.AddService<IPresentation>(new XPresentation(ui));
            }

            return config;
        }

        public static void CleanupLicenseProvider()
        {
            if (_licenseHandler != null)
                _licenseHandler.Dispose();
            // Pauses 100 ms after disposal whether or not a handler existed.
            Thread.Sleep(100);
        }

        /// <summary>
        /// Handle command-line arguments.
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private static bool GetOption(string[] args, out actionType action, out object details)
        {
            // Only zero arguments, or exactly one recognized switch, set goodToRun. Any other
            // count or text returns false.
            action = actionType.Unknown;
            details = null;
            bool goodToRun = false;
            if (args.Length == 0)
            {
                action = actionType.NormalGUI;
                goodToRun = true;
            }
            else if (args.Length == 1)
            {
                // Trimming and lower-casing let " /H " or "-C" match. This also lower-cases the
                // -t: value.
                string param = args[0].Trim().ToLower();
                if ((param == "-h") || (param == "/h"))
                {
                    action = actionType.Help;
                    goodToRun = true;
                }
                else if ((param == "-c") || (param == "/c"))
                {
                    action = actionType.CompareRegistryAndApplicationsFolder;
                    goodToRun = true;
                }
                else if (param.Contains("-t:") || param.Contains("/t:"))
                {
                    action = actionType.ChangedTitleGUI;
                    // Both "-t:" and "/t:" are three characters long, so removing three characters
                    // strips either prefix. Example: "-t:abc" becomes "abc".
                    _extraTitle = param.Remove(0, "-t:".Length);
                    goodToRun = true;
                }
            }

            return goodToRun;
        }

        /// <summary>
        /// Conditional("DEBUG") removes calls to this method from release builds, so -h in a
        /// release build does nothing and Main just exits.
        /// </summary>
        [Conditional("DEBUG")]
        private static void ShowUsage()
        {
            if (AttachToConsole())
            {
                Console.WriteLine("");
                Console.WriteLine("");
                Console.WriteLine("Usage: ConfigureApplication.exe [-c][-h]");
                Console.WriteLine("");
                Console.WriteLine("       no argument: normal GUI");
                Console.WriteLine("       -c or /c   : compares three lists of applications:");
                Console.WriteLine("                    (1) installed internal applications");
                Console.WriteLine("                    (2) installed AND licensed internal(built-in) applications");
                Console.WriteLine("                    (3) applications that appear in the ApplicationList registry");
                Console.WriteLine("       -h or /h   : shows this help.");
                Console.WriteLine("");
                Console.WriteLine("Note:  This help message is shown only by debug builds.");
            }
            // Detaching is harmless when the attach failed, because DetachFromConsole acts only
            // when _attached is true.
            DetachFromConsole();
        }

        /// <summary>
        /// Compare three lists of applications
        /// (1) installed internal applications
        /// (2) installed AND licensed internal applications
        /// (3) Applications that appear in the app list registry of ConfigurationManager.
        /// </summary>
        /// <param name="f"></param>
        private static void PerformComparison(ConfigAppsForm f)
        {
            // Takes the three name lists from the form and sorts them so equal lists line up index
            // by index.
            var list1 = new List<string>(f.InstalledInternalApps.Keys);
            var list2 = new List<string>(f.InstalledAndLicensedInternalApps.Keys);
            var list3 = new List<string>(f.AppsInRegistry);

            list1.Sort();
            list2.Sort();
            list3.Sort();

            //--- equals or not
            bool allMatch = true;
            if (list1.Count != list2.Count || list1.Count != list3.Count)
                allMatch = false;
            else
            {
                int count = list1.Count;
                for (int i = 0; i < count; i++)
                {
                    if (list1[i] != list2[i] || list1[i] != list3[i])
                    {
                        allMatch = false;
                        break;
                    }
                }
            }

            // Builds three sections, each listing its sorted names comma-separated; for example,
            // list1 {"A","B"} prints as "A, B".
            var rtn = Environment.NewLine;
            var sbld = new StringBuilder();
            sbld.Append(rtn);
            sbld.Append("Apps that were found in Applications folder:" + rtn + rtn);
            for (int i = 0; i < list1.Count; i++)
            {
                if (i > 0) sbld.Append(", ");
                sbld.Append(list1[i]);
            }
            sbld.Append(rtn + rtn);
            sbld.Append("Apps that were found in Applications folder AND were licensed:" + rtn + rtn);
            for (int i = 0; i < list2.Count; i++)
            {
                if (i > 0) sbld.Append(", ");
                sbld.Append(list2[i]);
            }
            sbld.Append(rtn + rtn);
            sbld.Append("Apps that were found in registry:" + rtn + rtn);
            for (int i = 0; i < list3.Count; i++)
            {
                if (i > 0) sbld.Append(", ");
                sbld.Append(list3[i]);
            }
            sbld.Append(rtn);

            // The exit code is 0 in every case.
            Environment.ExitCode = 0;

            if (AttachToConsole())
            {
                // Output appears only after attaching to the console of the command prompt that
                // started the tool. If the attach fails, AttachToConsole has already shown a
                // message box.
                Console.Write(sbld.ToString());
            }
            DetachFromConsole();
        }

        #region AttachToConsole / DetachFromConsole
        /// <summary>
        /// Returns true only on the call that actually attaches. When the process is already
        /// attached it returns false, so each caller pairs its attach with DetachFromConsole.
        /// </summary>
        private static bool AttachToConsole()
        {
            bool rslt = false;

            if (!_attached)
            {
                try
                {
                    rslt = AttachConsole(ATTACH_PARENT_PROCESS);
                    if (rslt)
                        _attached = true;
                    else
                        MessageBox.Show("Cannot attach to a parent console. Please run from command prompt. " +
                                        "(LastError=" + Marshal.GetLastWin32Error() + ")",
                                        "Error");
                }
                catch (Exception e)
                {
                    MessageBox.Show("Cannot attach to a parent console. Please run from command prompt." + Environment.NewLine +
                                    e.GetType().ToString() + Environment.NewLine +
                                    e.Message + Environment.NewLine,
                                    "Error");
                }
            }

            return rslt;
        }

        /// <summary>
        /// Mirrors AttachToConsole: it returns true only when it frees an attached console, and it
        /// shows a message box if FreeConsole fails or throws.
        /// </summary>
        private static bool DetachFromConsole()
        {
            bool rslt = false;

            if (_attached)
            {
                try
                {
                    rslt = FreeConsole();
                    if (rslt)
                        _attached = false;
                    else
                        MessageBox.Show("Cannot detach from a parent console. (LastError=" + Marshal.GetLastWin32Error() + ")",
                                        "Error");
                }
                catch (Exception e)
                {
                    MessageBox.Show("Cannot detach from a parent console." + Environment.NewLine +
                                    e.GetType().ToString() + Environment.NewLine +
                                    e.Message + Environment.NewLine,
                                    "Error");
                }
            }

            return rslt;
        }
        #endregion AttachToConsole / DetachFromConsole

        public static bool DefaultShowProgressBarValue
        {
            get
            {
                // Being false, the parameterless CreateApplicationContainerEquivalent runs the
                // work synchronously, with no wait form.
                return false;
            }
        }

        /// <summary>
        /// Equivalent of xsa.exe's CreateApplicationContainer() except for licensing.as IAC is based on xsa's
        /// </summary>
        public static bool CreateApplicationContainerEquivalent()
        {
            return CreateApplicationContainerEquivalent(DefaultShowProgressBarValue);
        }

        /// <summary>
        /// Returns true at once if an IApplicationContainer is already registered. With a progress
        /// bar, the work runs on a thread-pool thread while Application.Run pumps the wait form.
        /// The callback closes the form, which ends that loop, and EndInvoke then returns the
        /// work's result or rethrows its exception.
        /// </summary>
        public static bool CreateApplicationContainerEquivalent(bool showProgressBar)
        {
            // Some of client programs (like ExternalDiagnosiMode) use IApplicationContainer for testing.
            // In order to avoid adding same instances twice or more, check whether instances remains in the service provider.
            IApplicationContainer iac = InstrumentServiceProvider.GetService<IApplicationContainer>();

            if (iac != null)
                return true;
            
            if (showProgressBar)
            {
                Form waitForm = new GettingAppInfoForm();
                CreateApplicationContainerDelegate called = new CreateApplicationContainerDelegate(CreateApplicationContainerWork);
                AsyncCallback done = new AsyncCallback(CreateApplicationContainerDone);
                IAsyncResult ar = called.BeginInvoke(done, waitForm);
                Application.Run(waitForm);
                return called.EndInvoke(ar);
            }
            else
            {
                return CreateApplicationContainerWork();
            }
        }
        /// <summary>
        /// This method is called when Application.Run() in CreateApplicationContainerEquivalent() is done
        /// </summary>
        /// <param name="iar"></param>
        private static void CreateApplicationContainerDone(IAsyncResult iar)
        {
            // The callback runs on the worker thread, so it re-posts itself to the form's UI
            // thread. There InvokeRequired is false and Close ends the message loop started in
            // CreateApplicationContainerEquivalent.
            Form waitForm = iar.AsyncState as Form;
            if (waitForm != null)
            {
                if (waitForm.InvokeRequired)
                {
                    waitForm.BeginInvoke(new AsyncCallback(CreateApplicationContainerDone), new object[] { iar });
                }
                else
                {
                    waitForm.Close();
                }
            }
        }

        private static bool CreateApplicationContainerWork()
        {
            DateTime timestamp1 = DateTime.Now;
            ISAResourceManagerFactory resourceFactory = new SAResourceManagerFactory();
            InstrumentServiceProvider.AddService<ISAResourceManagerFactory>(resourceFactory);
            // Both resource DLL paths are built from the folder of the executing assembly, not
            // from the current directory.
            string resourceDllDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Agilent.SA.BaseInst.ResourceCatalog.dll");
            resourceFactory.CreateResourceManager("BaseInstrument", resourceDllDir);
            resourceDllDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Agilent.SA.MessageCatalog.dll");
            resourceFactory.CreateResourceManager("common", resourceDllDir);

            AppContainerOnlyWithAppInfo appContainer;
            try
            {
                // The license factory and handler are registered before the hardware licenses are
                // initialized. Any failure is logged and returns false, so Main shows no form.
                ILicenseHandlerFactory factory = new Agilent.SA.LicenseHandlerFactory.LicenseHandlerFactory();
                InstrumentServiceProvider.AddService<ILicenseHandlerFactory>(factory);
                InstrumentServiceProvider.AddService<ILicenseHandler>(factory.GetInstance());
                _licenseHandler = LicenseHandlerHelper.GetLicenseHandler();
                _licenseHandler.InitializeHardwareLicenses();
            }
            catch (Exception exception)
            {
                MessageLogger.Instance.PublishException("ConfigureApplications.CreateApplicationContainerWork(): Creating LicenseHandler", exception);
                return false;
            }

            // Stops only when both conditions hold: the current process configuration's hardware
            // is NotInstalled and there are no installed physical licenses.
            if ((Agilent.Sa.SystemBase.xSAConfiguration.Instance.CurrentProcessConfig.HWStatus == HWStatusEnum.NotInstalled)
                && (_licenseHandler.GetInstalledPhysicalLicenseList(true).Length == 0))
            {
                MessageBox.Show(String.Format("Could not load licenses for {0}. Is the module installed and are the licenses installed?",
                                              Agilent.Sa.SystemBase.xSAConfiguration.Instance.CurrentProcessConfigName),
                                              "ConfigureApplications Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            appContainer = new AppContainerOnlyWithAppInfo();
            // The container is registered before Initialize. Its constructor reads the product
            // family, and Initialize builds the application finder.
            InstrumentServiceProvider.AddService<IApplicationContainer>(appContainer);

            try
            {
                appContainer.Initialize();
            }
            catch (Exception ex)
            {
                MessageLogger.Instance.PublishException("ConfigureApplications.CreateApplicationContainerWork(): Loading SW physical licenses", ex);
                return false;
            }

            DateTime timestamp2 = DateTime.Now;
            TimeSpan diffts = timestamp2 - timestamp1;
            // Reached only when license setup and container initialization both succeeded; this
            // result decides whether Main shows the form.
            return true;
        }
    }
}
