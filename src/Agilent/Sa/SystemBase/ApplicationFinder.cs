/*
 * Finds the instrument's applications, loads their licenses, and keeps three views of them: every
 * installed app by name, the apps the license handler accepts, and those accepted apps keyed by
 * display order. Initialize builds the installed table from *.exe.config files under an
 * Applications folder, then adds external apps from registry entries. It then registers the finder
 * as a service, loads physical and logical licenses for built-in apps, and rebuilds both licensed
 * views from the installed table. FindAppFromConfig adds one built-in app later and reruns the
 * licensing and rebuild steps, because the licensed views only change when they are rebuilt. The
 * lookup methods read the installed table and map SCPI names to app names, and XPresentation is an
 * IPresentation fixed to one UI type.
 */
using System;
using System.IO;
using Xsa.InstConfiguration;
using Agilent.SA.InstInterfaces;
using System.Collections;
using System.Collections.Generic;
using Agilent.SA.LicenseHandlerInterfaces;
using Agilent.SA.LogicalLicenseInterfaces;
using Agilent.SA.SystemApplication;
using Agilent.SA.SystemInternal;
using Agilent.SA.Utils;
using System.Diagnostics;
using System.Runtime.Remoting;
using Keysight.SA.InstConfInterfaces;
using ConfigureApplications;
using System.Linq;

namespace Agilent.Sa.SystemBase
{
	/// <summary>
	/// Contains methods for finding and registring BUILT-IN applications.
	/// 
	/// This class exists in the APPLICATION LAYER (Framework2).
	/// </summary>
	public class ApplicationFinder : IApplicationFinder
	{
		#region Private Declarations

        private const string _fileFilter = "*.xml";

        private ArrayList _fileList = new ArrayList();
        /// <summary>
        /// Keyed by each app's Name. It is the one source that the licensed table, the sorted list
        /// and every lookup method read from.
        /// </summary>
        private Dictionary<string, ApplicationInfo> _installedApplications;
        /// <summary>
        /// Holds the installed apps that passed the license check, plus every external app, keyed
        /// by app name. It is rebuilt by CreateLicensedApplicationList and edited by the back-door
        /// add and delete methods.
        /// </summary>
        private Hashtable _licensedApplications;
        /// <summary>
        /// Holds the same apps keyed by display position. It is rebuilt only by
        /// CreateSortedLicensedApplicationList.
        /// </summary>
        private SortedList<int, IApplicationInfo> _sortedApplications;
        /// <summary>
        /// Set on the first Initialize and read only by its debug assert, so a second call still
        /// runs in full.
        /// </summary>
        private bool _initialized = false;

		#endregion

		#region Constructors

        /// <summary>
        /// All three collections exist from construction, so the public properties return empty
        /// collections rather than null before Initialize runs.
        /// </summary>
        public ApplicationFinder()
		{
            _installedApplications = new Dictionary<string, ApplicationInfo>();
            _licensedApplications = new Hashtable();
            _sortedApplications = new SortedList<int, IApplicationInfo>();
		}

        #endregion
        /// <summary>
        /// Runs Initialize with no path, so applications are searched under the program's startup
        /// folder and AppLogicalLicense.dll under the current directory.
        /// </summary>
        public void Initilaize()
        {
            Initialize(null);
        }
        #region Public Methods

        /// <summary>
        /// The steps run in a fixed order. Licensing needs the installed table, and both licensed
        /// lists need the loaded licenses. An exception in any step is logged, and the remaining
        /// steps are skipped, so the lists can stay empty or partial.
        /// </summary>
        public void Initialize(string appPath = null)
        {
            AssertUtil.DebugAssert("ApplicationFinder.Initialize()", !_initialized, "Initialize() was already done.");
            var swTotal = new DiagRuntimeIntervalTimer("App Lic Init (Total)", DiagRuntimeCategory.Licensing);
            // The flag is set before the work starts, so a failed run still counts as done for the
            // assert.
            _initialized = true;
            try
            {
                CreateInstalledApplicationList(appPath);

                // The finder is published as a service before the licenses load, so code reached
                // from the license handler can already look it up through the service provider.
                InstrumentServiceProvider.AddService<IApplicationFinder>(this);

                InitializeApplicationLicenses(appPath);

                CreateLicensedApplicationList();

                CreateSortedLicensedApplicationList();
            }
            catch (Exception e)
            {
                MessageLogger.Instance.PublishException(e);
            }
            swTotal.Stop();
        }
        #endregion
        /// <summary>
        /// Adds a single built-in app described by one config file path, if its AppName is new. It
        /// then reruns the license load and rebuilds both licensed lists so the app appears in
        /// them. An app whose name is already installed is ignored without a message.
        /// </summary>
        public void FindAppFromConfig(string config)
        {
            AssemblySettings _cfg = new AssemblySettings(config);
            if (_cfg != null)
            {
                // AssemblySettings returns "" for every key when the file can't be read or has no
                // assemblySettings section. In that case Name is "" and the method returns at the
                // blank check below.
                ApplicationInfo _app = new ApplicationInfo();
                _app.Name = _cfg["AppName"];
                _app.LegacyName = _cfg["LegacyAppName"];

                //Ignore Blank entry
                if (_app.Name == "")
                {
                    return;
                }
                //do not override existing applications!
                if (_installedApplications.ContainsKey(_app.Name))
                {
                    return;
                }

                _app.Key = "";
                // The codebase keeps its trailing separator ('\\' or '/'), for example
                // "C:\\Apps\\X\\X.exe.config" gives "C:\\Apps\\X\\"; a bare file name falls back
                // to the current directory.
                int last = config.LastIndexOfAny(new[] { '\\', '/' });
                if (last != -1)
                    _app.Codebase = config.Substring(0, (last + 1));
                else
                    _app.Codebase = System.Environment.CurrentDirectory;
                _app.BuiltIn = true;
                _app.InstrumentControl = true;
                _app.AssemblyName = _cfg["Assembly"];
                _app.ViewAssemblyName = _cfg["UIAssembly"];
                _app.Title = _cfg["Title"];
                _app.Titles = _cfg["Titles"];
                _app.ScpiName = _cfg["ScpiName"];
				_app.ScpiLongName = _cfg["ScpiLongName"];
                _app.ApplicationImplementor = _cfg["Interface"];
                _app.ViewImplementor = _cfg["UIInterface"];
                _app.ApplicationID = _cfg.GetInt("ID");
                _app.LogicalLicense = _cfg["LogicalLicense"];
                _app.PhysicalLicense = _cfg["PhysicalLicense"];
                _app.HelpFileName = _cfg["HelpFileName"];
                _app.HelpWindowTitle = _cfg["HelpWindowTitle"];
                GetMemoryEstimates(_cfg, _app);
                _app.HelpContext = _cfg.GetInt("HelpContext");
                // The value of the PhysicalLicenses key goes to SetPhysicalLicenses and the value
                // of LogicalLicenses goes to SetLogicalLicenses, whatever the local variable names
                // say.
                string logicals = _cfg["PhysicalLicenses"];
                string physicals = _cfg["LogicalLicenses"];
                string physicalFactories = _cfg["PhysicalLicenseFactories"];
                _app.SetPhysicalLicenses(logicals);
                _app.SetLogicalLicenses(physicals);
                _app.SetPhysicalLicenseFactories(physicalFactories);

                string hwCap = _cfg["RequiredHwCapabilities"];
                _app.SetRequiredHwCapabilities(hwCap);
                // After every installed app, where start-up places an app missing from the registry list.
                _app.Order = _installedApplications.Values.Select(a => a.Order).DefaultIfEmpty(-1).Max() + 1;

                try
                {
                    _installedApplications.Add(_app.Name, _app);
               }
                catch (Exception appE)
                {
                    MessageLogger.Instance.PublishException("ApplicationFinder::FindAppFromConfig", appE);
				}


                //update license info for the new app
				InitializeApplicationLicenses();
                // The license pass above skips apps whose physical or logical licenses are already
                // marked initialized, so it mostly loads the new app's licenses. It uses no path,
                // so AppLogicalLicense.dll is looked for under the current directory. Both lists
                // are then rebuilt from the whole installed table.
                CreateLicensedApplicationList();
                CreateSortedLicensedApplicationList();
            }
        }
        #region Private Methods

        /// <summary>
        /// Returns the live dictionary rather than a copy. Changes made through it alter the
        /// finder's own table but not the licensed lists until they are rebuilt.
        /// </summary>
        public Dictionary<string, ApplicationInfo> InstalledApplications
        {
            get { return _installedApplications; }
        }

        /// <summary>
        /// Builds one ApplicationInfo per usable config file and gives each an Order. The return
        /// value is the first Order not yet used, which the external app search continues from.
        /// Only config files directly inside each immediate subfolder of Applications are read.
        /// When two configs share an AppName, the first one found is kept.
        /// </summary>
        private int GetInternalApps(Dictionary<string, ApplicationInfo> table, string appPath)
        {
            List<string> scpiToApp = new List<string>();

            int nextAvailableOrder = 0;

            // get apps local if exists
            string folderPath = (appPath ?? System.Windows.Forms.Application.StartupPath) + "\\Applications";
            // With no appPath the folder is the startup folder plus "\\Applications". If it
            // doesn't exist, no built-in apps are found, the registry order list is not read, and
            // 0 is returned.
            DirectoryInfo directory = new DirectoryInfo(folderPath);

            //make sure we have the correct directory
            if (directory.Exists)
            {
                DirectoryInfo[] subDirectories = directory.GetDirectories();
                var AppList = Xsa.InstConfiguration.RegHelper.ApplicationList;
                foreach (var app in AppList)
                {
                    // Only the text before the first comma of each entry is kept, trimmed. An
                    // entry " SA , x" yields "SA", and its index in this list becomes that app's
                    // Order.
                    scpiToApp.Add(app.Trim().Split(',')[0].Trim());

                }
                // Unlisted apps are numbered from the list's length upward, so they follow every
                // listed position. With 3 listed entries, listed apps take Orders 0 to 2 and
                // unlisted apps take 3, 4 and so on.
                nextAvailableOrder = scpiToApp.Count;

                //for loop ensures to look in all possible subdir for config options
                for (int i = 0; i < subDirectories.Length; i++)
                {
                    FileInfo[] configFiles = subDirectories[i].GetFiles("*.exe.config");

                    for (int j = 0; j < configFiles.Length; j++)
                    {
                        //Filter exe.config files in subfolders
                        var filename = configFiles[j].Name;
                        var index = filename.IndexOf(".exe.config");
                        // The base name is everything before the first ".exe.config".
                        // "Spec.exe.config" gives "Spec" and is kept, while
                        // "Spec.Plugin.exe.config" gives "Spec.Plugin" and is skipped by the dot
                        // test below.
                        var baseName = filename.Substring(0, index);

                    //Only take the files whose name don't contain dot (app config file name)
                    if (baseName.Contains(".")) continue;

                        // When the file can't be parsed, every key reads as "", so the blank-name
                        // check skips the file.
                        AssemblySettings _cfg = new AssemblySettings(configFiles[j].FullName);
                        if (_cfg != null)
                        {
                            ApplicationInfo _app = new ApplicationInfo();
                            _app.Name = _cfg["AppName"];
							_app.LegacyName = _cfg["LegacyAppName"];

							//Ignore Blank entry
							if (_app.Name == "")
								continue;

							//do not override existing applications!
							if (table.ContainsKey(_app.Name))
								continue;

							_app.Key = "";
                            // Keeps the trailing separator of the containing folder, which later
                            // serves as the logical license load path.
                            _app.Codebase = configFiles[j].FullName.Substring(0, configFiles[j].FullName.LastIndexOfAny(new[] { '\\', '/' }) + 1);
                            _app.BuiltIn = true;
                            _app.InstrumentControl = true;
                            _app.AssemblyName = _cfg["Assembly"];
                            _app.ViewAssemblyName = _cfg["UIAssembly"];
                            _app.ViewAssemblyNameWpf = _cfg["UIAssemblyWpf"];
                            _app.Title = _cfg["Title"];
                            _app.Titles = _cfg["Titles"];
                            _app.ScpiName = _cfg["ScpiName"];
							_app.ScpiLongName = _cfg["ScpiLongName"];
                            _app.ApplicationImplementor = _cfg["Interface"];
                            _app.ViewImplementor = _cfg["UIInterface"];
                            _app.ViewImplementorWpf = _cfg["UIInterfaceWpf"];
                            _app.ApplicationID = _cfg.GetInt("ID");

                            _app.LogicalLicense = _cfg["LogicalLicense"];
                            _app.PhysicalLicense = _cfg["PhysicalLicense"];
                            _app.HelpFileName = _cfg["HelpFileName"];
                            _app.HelpWindowTitle = _cfg["HelpWindowTitle"];
                            GetMemoryEstimates(_cfg, _app);
                            _app.HelpContext = _cfg.GetInt("HelpContext");
                            string logicals = _cfg["PhysicalLicenses"];
                            string physicals = _cfg["LogicalLicenses"];
                            // Dependent apps are parsed in their own try, so a bad DependentApps
                            // value is logged without dropping the app.
                            try
                            {
                                string dependentApps = _cfg["DependentApps"];
                                if( !string.IsNullOrEmpty( dependentApps ))
                                {
                                    _app.SetDependentApps(dependentApps);
                                }
                            }
                            catch (Exception depE)
                            {
                                MessageLogger.Instance.PublishException("ApplicationFinder::GetInstalledApplications", depE);
                            }
                            string physicalFactories = _cfg["PhysicalLicenseFactories"];

                            _app.SetPhysicalLicenses(logicals);
                            _app.SetLogicalLicenses(physicals);
                            _app.SetPhysicalLicenseFactories(physicalFactories);

                            string hwCap = _cfg["RequiredHwCapabilities"];
                            _app.SetRequiredHwCapabilities(hwCap);

                            //Set the order of the application.
                            //1) First, read ScpiName, look up it in the list, it's defined order in the app_order tag.
                            if ( !string.IsNullOrWhiteSpace(_app.ScpiName) && scpiToApp.Contains(_app.ScpiName))
                            {
                                // The short SCPI name is matched first and the long name only when
                                // the short one isn't listed. Two apps matching the same entry get
                                // the same Order.
                                _app.Order = scpiToApp.IndexOf(_app.ScpiName);
                            }/* default to Long ScpiName... */ else if (!string.IsNullOrWhiteSpace(_app.ScpiLongName) && scpiToApp.Contains(_app.ScpiLongName))
                            {
                                _app.Order = scpiToApp.IndexOf(_app.ScpiLongName);
                            }
                            //2) Set after All Predefined apps
                            else
                            {
                                 // Only unlisted apps advance the counter, so the returned value
                                 // is the list length plus the number of unlisted built-in apps.
                                 _app.Order = nextAvailableOrder++;
                            }

                            try
                            {
                                // The app is added before its metadata loads. If the metadata step
                                // throws, the app stays installed, without measurement info, and
                                // the exception is logged.
                                table.Add(_app.Name, _app);

                                // Populate the metadata for this application.
                                string xfmFilename = _cfg["MetadataProvider"];
                                if (!String.IsNullOrEmpty(xfmFilename))
                                {
                                    // Load the measurement metadata.
                                    ObjectHandle objHandle = Activator.CreateInstance("MeasMetadata", xfmFilename);
                                    if (objHandle != null)
                                    {
                                        Agilent.SA.Metadata.AbstractMetadata metadata = objHandle.Unwrap() as Agilent.SA.Metadata.AbstractMetadata;
                                        if (metadata != null)
                                        {
                                            // A non-empty title from the metadata replaces the
                                            // Title read from the config file.
                                            string title = metadata.GetTitle(null);
                                            if (!String.IsNullOrEmpty(title))
                                                _app.Title = title;

                                            _app.AddMeasurementInfo(metadata.GetMetadata());
                                            _app.ActiveMeasurement = metadata.ActiveMeasurement;
                                        }
                                    }
                                }
                            }
                            catch (Exception appE)
                            {
                                MessageLogger.Instance.PublishException("ApplicationFinder::GetInstalledApplications", appE);
                            }
                        }
                    }
                }
            }

            // When the Applications folder exists this is 0 + list length + unlisted app count.
            // Otherwise it is 0.
            return nextAvailableOrder;
        }

        /// <summary>
        /// Adds registry-registered external apps after the built-in ones, continuing their Order
        /// numbering. It does nothing on a product family that has the RemoteApplicationWorkstation
        /// attribute.
        /// </summary>
        private void GetExternalApps(Dictionary<string, ApplicationInfo> table, int nextAvailableOrder)
        {
            if (ProductNames.ProductFamilyHasAttribute(SystemInfo.ProductFamily, XFamilyMisc.RemoteApplicationWorkstation))
            {
            return;   // no external applications for remote application workstation
            }

            // In a 64-bit process the WOW64 registry view is searched first. Its apps take names
            // and Orders ahead of the regular view, because a same-named entry found later is
            // skipped as a duplicate.
            if (Environment.Is64BitProcess)
            {
                nextAvailableOrder = InternalGetExternalApps(table, nextAvailableOrder, true);    // get external apps from the wow64 registry
            }

            // The Order count returned here is not kept, because nothing is numbered after the
            // regular view.
            InternalGetExternalApps(table, nextAvailableOrder);    // get external apps registered in the regular registry location
        }

        /// <summary>
        /// Reads each subkey of the Applications registry key as one external app, in either the
        /// WOW64 or the regular view. It returns the next unused Order. Entries whose module file
        /// is missing, or whose name is already in the table, are logged as warnings and skipped.
        /// </summary>
        private static int InternalGetExternalApps(Dictionary<string, ApplicationInfo> table, int nextAvailableOrder, bool searchWow64Apps = false)
        {
            string str;
            string[] names;
            if (RegHelper.TryGetSubKeyNames(RegistryKeys.Applications, out names, String.Empty, searchWow64Apps))
            {
                for (int i = 0; i < names.Length; i++)
                {
                    ApplicationInfo appInfo = new ApplicationInfo();

                    // The registry subkey name serves as both the app's key name and its display
                    // title.
                    appInfo.Name = appInfo.Title = names[i];
                    appInfo.Key = "";
                    appInfo.BuiltIn = false;

                    RegHelper.TryGetSubKeyValue(RegistryKeys.Applications, "ExternalModule", names[i], out str, searchWow64Apps);
                    appInfo.ExternalModule = str;
                    // The module path must be non-empty and name an existing file, otherwise the
                    // entry is skipped before any further values are read.
                    if (appInfo.ExternalModule == null || appInfo.ExternalModule == "" || !File.Exists(appInfo.ExternalModule))
                    {
                        MessageLogger.Instance.Publish("External applications registry key found without external module, application name: " + appInfo.Name,
                            System.Diagnostics.EventLogEntryType.Warning);
                        continue;
                    }
                    //do not override existing applications!
                    else if (table.ContainsKey(appInfo.Name))
                    {
                        // Built-in apps are added first, so an external entry with the same name
                        // as a built-in app is dropped here.
                        MessageLogger.Instance.Publish("Duplicate External applications registry key found, application name: " + appInfo.Name,
                            System.Diagnostics.EventLogEntryType.Warning);
                        continue;
                    }

                    RegHelper.TryGetSubKeyValue(RegistryKeys.Applications, "ExternalModuleArgs", names[i], out str, searchWow64Apps);
                    appInfo.ExternalModuleArgs = str;

                    RegHelper.TryGetSubKeyValue(RegistryKeys.Applications, "ScpiName", names[i], out str, searchWow64Apps);
                    // A missing ScpiName reads as "", as it does for a built-in app.
                    appInfo.ScpiName = (str ?? "").ToUpper();

					int intValue;

					// A ScpiID that reads as 0 is stored as -1.
					RegHelper.TryGetSubKeyValue<int>(RegistryKeys.Applications, "ScpiID", names[i], out intValue, searchWow64Apps);
					appInfo.ApplicationID = intValue;
					if (appInfo.ApplicationID == 0)
						appInfo.ApplicationID = -1;

					appInfo.InstrumentControl = false;
                    // Only an InstrumentControl value of exactly 1 makes the app run through the
                    // generic ExternalApp assembly and views. For any other value, or none, the
                    // app has no instrument control and no assembly names.
                    if (RegHelper.TryGetSubKeyValue<int>(RegistryKeys.Applications, "InstrumentControl", names[i], out intValue, searchWow64Apps))
                        if (intValue == 1)
                        {
                            appInfo.InstrumentControl = true;
                            // when instrument control = 1, the application loaded is the generic external application...
                            appInfo.AssemblyName = "ExternalApp.exe";
                            appInfo.ApplicationImplementor = "Agilent.SA.ExternalApp.ExternalApplication";
                            appInfo.ViewAssemblyName = appInfo.AssemblyName;
                            appInfo.ViewImplementor = "Agilent.SA.ExternalApp.ExternalApplicationView";
                            appInfo.Codebase = ".\\";   	// generic application is in the PathList.xml
                        }

                    // Order is counted only for accepted entries, so skipped subkeys leave no
                    // gaps.
                    appInfo.Order = nextAvailableOrder++;

                    table.Add(appInfo.Name, appInfo);
                }
            }

            return nextAvailableOrder;
        }

        /// <summary>
        /// Rebuilds the installed table from scratch. Apps added earlier through FindAppFromConfig
        /// are lost unless they are found again on disk.
        /// </summary>
        private void CreateInstalledApplicationList(string appPath)
        {
            var sw = new DiagRuntimeIntervalTimer("App Lic Init: Create App List", DiagRuntimeCategory.Licensing, TraceLevel.Verbose);
            _installedApplications.Clear();

            // Get the built-in applications...
            int nextAvailableOrder = 0;
            // Built-in apps go first, so they take the low Orders and win any name clash with
            // external apps.
            nextAvailableOrder = GetInternalApps(_installedApplications, appPath);

            // Get the external applications...
            GetExternalApps(_installedApplications, nextAvailableOrder);

            sw.Stop(TraceLevel.Info);
        }

        /// <summary>
        /// Picks the memory growth and max-usage estimates for one app from its config, trying keys
        /// from the most specific for this platform to the least specific. Each stack is popped in
        /// reverse push order, so the last key pushed is tried first.
        /// </summary>
        private void GetMemoryEstimates(AssemblySettings setting, IApplicationInfo ai)
        {
            Stack<string> growths = new Stack<string>();
            Stack<string> maxUsages = new Stack<string>();

            // In a 64-bit process a one-box tester tries the _OneBoxTesterX64 key before the plain
            // X64 key, and no 32-bit key is tried.
            if (Environment.Is64BitProcess) // 2.7 and higher: measurements on x64 use different constants.
            {
                growths.Push("EstimatedMemoryGrowthX64");
                maxUsages.Push("EstimatedMemoryMaxUsageX64");
                if (LicenseUtil.InstrumentProductFamily == ProductFamilyEnum.OneBoxTesterC || LicenseUtil.InstrumentProductFamily == ProductFamilyEnum.SandBoxC) // one box tester memory estimates.
                {
                    growths.Push("EstimatedMemoryGrowth_OneBoxTesterX64");
                    maxUsages.Push("EstimatedMemoryMaxUsage_OneBoxTesterX64");
                }
            }
            else // Default with no hardware revision information
            {
                growths.Push("EstimatedMemoryGrowth");
                maxUsages.Push("EstimatedMemoryMaxUsage");

                // For example, a 32-bit process on Windows 7 or later on a one-box tester tries
                // _OneBoxTesterW7x86, then _OneBoxTester, then W7x86, then the plain key.
                if (Environment.OSVersion.Version.Major >= 6)   // windows 7 settings..
                {
                    if (Environment.Is64BitOperatingSystem) // 2.7 and higher: measurements on x64 use different constants.
                    {
                        growths.Push("EstimatedMemoryGrowthW7x86");
                        maxUsages.Push("EstimatedMemoryMaxUsageW7x86");
                    }
                    else
                    {
                        growths.Push("EstimatedMemoryGrowthW7x86");
                        maxUsages.Push("EstimatedMemoryMaxUsageW7x86");
                    }
                }

                if (LicenseUtil.InstrumentProductFamily == ProductFamilyEnum.OneBoxTesterC || LicenseUtil.InstrumentProductFamily == ProductFamilyEnum.SandBoxC) // one box tester memory estimates..
                {
                    growths.Push("EstimatedMemoryGrowth_OneBoxTester");
                    maxUsages.Push("EstimatedMemoryMaxUsage_OneBoxTester");

                    if (Environment.Is64BitOperatingSystem) // 2.7 and higher: measurements on x64 use different constants.
                    {
                        growths.Push("EstimatedMemoryGrowth_OneBoxTesterW7x86");
                        maxUsages.Push("EstimatedMemoryMaxUsage_OneBoxTesterW7x86");
                    }
                    else
                    {
                        growths.Push("EstimatedMemoryGrowth_OneBoxTesterW7x86");
                        maxUsages.Push("EstimatedMemoryMaxUsage_OneBoxTesterW7x86");
                    }
                }
            }

            bool success = false;
            long value = 0;
            // The loop stops at the first key whose value parses as a long. A key that is missing
            // or not a number falls through to the next one.
            while (!success && growths.Count > 0)
                success = setting.TryGetLong(growths.Pop(), out value);

            AssertUtil.DebugAssert("GetMemoryEstimates", success, ai.Name + ": failed to find memory estimates (growth)", "", null);

		    // When no key parses, long.TryParse leaves value at 0. The estimate is then stored as
		    // 0, and the debug assert names the app.
		    ai.EstimatedMemoryGrowth = value;

            success = false;
            value = 0;
            while (!success && maxUsages.Count > 0)
                success = setting.TryGetLong(maxUsages.Pop(), out value);

            AssertUtil.DebugAssert("GetMemoryEstimates", success, ai.Name + ": failed to find memory estimates (maxUsage)", "", null);
            ai.EstimatedMemoryMaxUsage = value;
        }

        /// <summary>
        /// Loads the license libraries for built-in apps and then copies license ids and labels
        /// onto every app that has none yet. The per-app Initialized flags make repeated calls load
        /// only apps not yet handled. appPath matters only for physical license loading and for
        /// where AppLogicalLicense.dll is found.
        /// </summary>
        private void InitializeApplicationLicenses(string appPath = null)
        {
            var sw = new DiagRuntimeIntervalTimer("App Lic Init: Init App Licenses", DiagRuntimeCategory.Licensing, TraceLevel.Verbose);

            // gui is true only for the Simple presentation. It decides below whether an ampersand
            // in a label is doubled.
            bool gui = false;
            IPresentation pres = InstrumentServiceProvider.GetService<IPresentation>();
            if (pres != null && pres.CurrentPresentation == UiType.Simple)
                gui = true;

            ILicenseHandler licenseObj = LicenseHandlerHelper.GetLicenseHandler();
            // Licenses are loaded only when the handler is the concrete LicenseHandler type. With
            // any other handler, or none, this method changes nothing.
            Agilent.SA.LicenseHandler.LicenseHandler pLicenseHandler = (licenseObj == null) ? null : licenseObj as Agilent.SA.LicenseHandler.LicenseHandler;

            if (pLicenseHandler != null)
            {
                int count = _installedApplications.Count;
                if (count > 0)
                {
                    string[] names = new string[count];
                    foreach (var value in _installedApplications.Values)
                    {
                        if (!value.BuiltIn) continue;
                        if (value.PhysicalLicensesInitialized) continue;

                        // PhysicalLicense read from a config is "" when the key is absent. Such an
                        // app is skipped without setting its flag, so it is checked again on the
                        // next call.
                        if (value.PhysicalLicense != null)
                        {
                            string physicalLicLib = value.PhysicalLicense;
                            if (string.IsNullOrEmpty(physicalLicLib))
                                continue;

                            pLicenseHandler.LoadPhysicalLicenses(value.ScpiName, physicalLicLib, value.PhysicalLicenseFactories, appPath);
                            value.PhysicalLicensesInitialized = true;
                        }
                    }
                }
            }
            bool applogicalLicenseLoaded = false;
            if (pLicenseHandler != null && _installedApplications != null)
            {
                int count = _installedApplications.Count;
                if (count > 0)
                {
                    string[] names = new string[count];
                    foreach (var value in _installedApplications.Values)
                    {
                        if (!value.BuiltIn) continue;
                        if (value.LogicalLicensesInitialized) continue;

                        if (value.LogicalLicense != null)
                        {
                            // AppLogicalLicense.dll is loaded at most once per call, from the
                            // Licenses folder under appPath or the current directory. Every other
                            // logical license is loaded from the app's own codebase folder.
                            if (value.LogicalLicense == "AppLogicalLicense.dll") // special handling, because there are 2 instruments that use this one
                            {
                                if (!applogicalLicenseLoaded) // make sure we're not loading this twice...
                                {
                                    string location = appPath ?? Environment.CurrentDirectory;
                                    pLicenseHandler.LoadLogicalLicense(location + "\\Licenses", value.LogicalLicense);
                                    applogicalLicenseLoaded = true;
                                }
                            }
                            else
                                pLicenseHandler.LoadLogicalLicense(value.Codebase, value.LogicalLicense);

                            // An app that shares AppLogicalLicense.dll is marked initialized even
                            // when its load was skipped because another app had already loaded it.
                            value.LogicalLicensesInitialized = true;
                        }
                    }
                }

                // This runs after every logical license has been loaded, on each call with a
                // LicenseHandler.
                pLicenseHandler.SetPhysicalLicenses(true);

                // This pass also covers external apps, and only fills apps whose Feature is still
                // empty. Values set on an earlier call are kept.
                foreach (var value in _installedApplications.Values)
                {
                    if (String.IsNullOrEmpty(value.Feature))
                    {
                        ILogicalLicenseInfo info = pLicenseHandler.GetLicenseInfo(value.Name);
                        if (info != null)
                        {
                            value.Feature = info.Id;
                            // Semicolons become spaces. Then, outside the Simple UI, only the
                            // first "&" is doubled, so "A&B;C" becomes "A&B C" and then "A&&B C".
                            string feature = info.DisplayFeature.Replace(";", " ");
                            int index = feature.IndexOf("&");
                            if (index >= 0 && !gui)
                                feature = feature.Insert(index, "&");
                            value.Label = feature;

                            // Only license info that implements IAppInfoLogicalLicense is
                            // subscribed to by the app.
                            if (info is IAppInfoLogicalLicense)
                                value.SubscribeToLogicalLicense(info as IAppInfoLogicalLicense);
                        }
                    }
                }
            }

            sw.Stop(TraceLevel.Info);
        }

        /// <summary>
        /// Returns the live table. The back-door methods change it in place, and it is replaced in
        /// content on every rebuild.
        /// </summary>
        public Hashtable LicensedApplications
        {
            get { return _licensedApplications; }
        }
        /// <summary>
        /// Rebuilds the licensed table from the installed table. A built-in app is kept only when
        /// the license handler accepts its name, while every external app is kept without a license
        /// check. With no license handler the table is left empty.
        /// </summary>
        private void CreateLicensedApplicationList()
        {
            var sw = new DiagRuntimeIntervalTimer("App Lic Init: Create Licensed App List", DiagRuntimeCategory.Licensing, TraceLevel.Verbose);

            _licensedApplications.Clear();
            Hashtable droppedApps = new Hashtable();

            try
            {
                ILicenseHandler licenseHandler = LicenseHandlerHelper.GetLicenseHandler();
                if (licenseHandler != null)
                {
                    IDictionaryEnumerator iDictionaryEnumerator = (IDictionaryEnumerator)_installedApplications.GetEnumerator();
                    while (iDictionaryEnumerator.MoveNext())
                    {
                        IApplicationInfo iai = (iDictionaryEnumerator.Value as IApplicationInfo);
                        if (iai == null)
                            continue;

                        // External apps are collected apart and added after the built-in pass.
                        if (!iai.BuiltIn)
                        {
                            if (!droppedApps.ContainsKey(iDictionaryEnumerator.Key))
                            {
                                droppedApps.Add(iDictionaryEnumerator.Key, iDictionaryEnumerator.Value);
                            }
                        }
                        else if (licenseHandler.IsValid(iai.Name))
                        {
                            if (!_licensedApplications.ContainsKey(iDictionaryEnumerator.Key))
                            {
                                _licensedApplications.Add(iDictionaryEnumerator.Key, iDictionaryEnumerator.Value);
                            }
                        }
                    }

                    // License dropped apps at the end of the hashtable.
                    IDictionaryEnumerator droppedEnumerator = droppedApps.GetEnumerator();
                    while (droppedEnumerator.MoveNext())
                    {
                        _licensedApplications.Add(droppedEnumerator.Key, droppedEnumerator.Value);
                    }
                }
            }
            catch (Exception sysE)
            {
                // An exception stops the rebuild and is logged, leaving only the apps added before
                // it.
                MessageLogger.Instance.PublishException("ApplicationFinder::GetLicensedApplications()", sysE);
            }
            sw.Stop(TraceLevel.Info);
        }
        /// <summary>
        /// Keys are display positions, not app IDs. The list is rebuilt only by
        /// CreateSortedLicensedApplicationList.
        /// </summary>
        public SortedList<int, IApplicationInfo> SortedLicensedApplications
        {
            get { return _sortedApplications; }
        }
        /// <summary>
        /// Keys licensed built-in apps by their Order, then numbers every external app after the
        /// largest such Order, in the installed table's enumeration order. External apps' own Order
        /// values are not used here. With no license handler the list stays empty.
        /// </summary>
        private void CreateSortedLicensedApplicationList()
        {
            var sw = new DiagRuntimeIntervalTimer("App Lic Init: Sort Licensed App List", DiagRuntimeCategory.Licensing, TraceLevel.Verbose);

            _sortedApplications.Clear();
            ArrayList droppedApps = new ArrayList();

            ILicenseHandler licenseHandler = LicenseHandlerHelper.GetLicenseHandler();
            if (licenseHandler != null)
            {
                int max = 0;
                foreach (var iai in this._installedApplications.Values)
                {
                    if (iai == null)
                        continue;

                    // Put built in apps at the end of the collection, external apps are part of the sorted list.
                    if (!iai.BuiltIn)
                    {
                        droppedApps.Add(iai);
                    }
                    else if (licenseHandler.IsValid(iai.Name))
                    {
                        // When two licensed apps share an Order, only the first one enumerated is
                        // kept in the list.
                        if (!_sortedApplications.ContainsKey(iai.Order))
                        {
                            _sortedApplications.Add(iai.Order, iai);
                        }

                        // max still counts an app left out as a duplicate. It starts at 0, so with
                        // no licensed built-in app the external apps get keys from 1.
                        max = Math.Max(max, iai.Order);
                    }
                }

                // For example, licensed built-in Orders 0, 2 and 5 with two external apps give the
                // external apps keys 6 and 7.
                for (int i = 0; i < droppedApps.Count; i++)
                    _sortedApplications.Add(i + 1 + max, droppedApps[i] as IApplicationInfo);
            }

            sw.Stop(TraceLevel.Info);
        }

        /// <summary>
        /// Adds one installed app to the licensed table if the license handler accepts it and it
        /// isn't there yet. The sorted list is not changed. An unknown name, or a missing handler,
        /// does nothing.
        /// </summary>
        public void AddBackDoorLicensedSWApp(string AppName)
        {
            ILicenseHandler licenseHandler = LicenseHandlerHelper.GetLicenseHandler();
            if (licenseHandler != null)
            {
                IDictionaryEnumerator iDictionaryEnumerator = (IDictionaryEnumerator)_installedApplications.GetEnumerator();
                while (iDictionaryEnumerator.MoveNext())
                {
                    IApplicationInfo iai = (iDictionaryEnumerator.Value as IApplicationInfo);
                    if (iai == null)
                        continue;

                    if ((string)(iDictionaryEnumerator.Key) == AppName)
                    {
                        if (licenseHandler.IsValid(iai.Name))
                            if (!_licensedApplications.ContainsKey(iDictionaryEnumerator.Key))
                                _licensedApplications.Add(iDictionaryEnumerator.Key, iDictionaryEnumerator.Value);

                        // The scan stops at the first key equal to AppName, whether or not the app
                        // was added.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Removes the app from the licensed table only. The sorted list and the installed table
        /// keep it.
        /// </summary>
        public void DeleteBackDoorLicensedSWApp(string AppName)
        {
            if (_licensedApplications.ContainsKey(AppName))
                _licensedApplications.Remove(AppName);
        }

        /// <summary>
        /// Returns null for a name that isn't installed. A null name makes the dictionary throw
        /// ArgumentNullException.
        /// </summary>
        public IApplicationInfo GetApplicationInfo(string appName)
        {
            ApplicationInfo _appinfo = null;
            _installedApplications.TryGetValue(appName, out _appinfo);
            return _appinfo;
        }

        // This is just used by the "Guided Tune" menu (ScpiName was the value used, so we keep it for backward compatibility, 
        // the actual intention is to obtain the appname from the scpinames.  With this method, the engine could be modified)
        public string GetAppNameByScpiName(string scpiName)
        {
            // The name is trimmed before it is used, so a null scpiName throws here.
            scpiName = scpiName.Trim();
            // Renames are matched without regard to case, so " lte " becomes "LTEAFDD" before the
            // search.
            Dictionary<string, string> knownScpiRenames = new Dictionary<string,string>(StringComparer.InvariantCultureIgnoreCase) { 
                                                                                            { "GSM", "EDGEGSM" }, 
                                                                                            { "SAN","SCPILC" }, 
                                                                                            { "SANALYZER","SCPILC" }, 
                                                                                            { "REC","EMI" }, 
                                                                                            { "RECEIVER","EMI" }, 
                                                                                            { "IFAN","EMI" }, 
                                                                                            { "IFANALYZER","EMI" }, 
                                                                                            { "APD","EMI" },
                                                                                            { "LTE","LTEAFDD" },
                                                                                            { "LTETDD","LTEATDD" }
                                                                                        };
            if (knownScpiRenames.ContainsKey(scpiName))
                scpiName = knownScpiRenames[scpiName];
            // Returns the name of the first installed app, in dictionary enumeration order, whose
            // HasScpiName accepts the name. It returns "" when no app matches.
            foreach (ApplicationInfo value in _installedApplications.Values)
            {
                if (value.HasScpiName(scpiName))
                {
                    return value.Name;
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Useful getting just the text for the current measurement mode
        /// </summary>
        /// <param name="appName">Name of the instrument application in the application finder to ask for status</param>
        public string GetScpiLongNameByAppName(string appName)
        {
            // Returns the long SCPI name, else the short one, else "". An app name that isn't
            // installed also returns "" after a debug assert.
            ApplicationInfo value = null;
            _installedApplications.TryGetValue(appName, out value);
            if (value == null)
            {
                AssertUtil.DebugAssert("GetScpiLongNameByAppName()", false, "Given appName(" + appName + ") is not installed.");
                return string.Empty;
            }
            if (!string.IsNullOrEmpty(value.ScpiLongName))
            {
                return value.ScpiLongName;
            }
            if (!string.IsNullOrEmpty(value.ScpiName))
            {
                return value.ScpiName;
            }
            return string.Empty;
        }

        // This is just used by the "Guided Tune" menu (ScpiName was the value used, so we keep it for backward compatibility, 
        // the actual intention is to obtain the appname from the scpinames.  With this method, the engine could be modified)
        public string GetScpiLongNameByScpiName(string scpiName)
        {
            // An unknown SCPI name gives "" without reaching the installed-app assert below.
            string appName = GetAppNameByScpiName(scpiName);
            if (string.IsNullOrEmpty(appName))
                return string.Empty;

            return GetScpiLongNameByAppName(appName);
        }


        /// <summary>
        /// Returns false when there is no license handler, no info for licName, info that isn't an
        /// ILogicalLicense, or no presentation service. Otherwise the license itself decides for
        /// the current UI type.
        /// </summary>
        public bool ApplicationEnabledForUiType(string licName)
        {
            ILicenseHandler licHandler = LicenseHandlerHelper.GetLicenseHandler();
            if (licHandler == null)
                return false;

            ILogicalLicenseInfo liicInfo = licHandler.GetLicenseInfo(licName);
            if(liicInfo == null)
                return false;

            ILogicalLicense license = liicInfo as ILogicalLicense;
            if (license == null)
                return false;

            IPresentation pres = InstrumentServiceProvider.GetService<IPresentation>();
            if (pres == null)
                return false;

            return license.EnablesForUI(pres.CurrentPresentation);
        }
        #endregion

	}

    /// <summary>
    /// Holds one UI type fixed at construction, so CurrentPresentation can't change afterwards
    /// through this class.
    /// </summary>
    public class XPresentation : IPresentation
    {
        public XPresentation(UiType presentationType)
        {
            CurrentPresentation = presentationType;
        }
        public UiType CurrentPresentation { get; private set; }
    }
}
