/*
 * Builds, for the System App configuration dialog, three lists: the licensed built-in applications
 * in launch order, the subset to preload at startup, and the power-on application. It also
 * estimates whether that preload set fits in virtual memory. The constructor reads the power-on
 * mode before parsing the registry list, because GetLicensedAppsFromRegistry and PickupApp read
 * _powerOnMode. Every fit test compares GetTotalVirtualMemoryEstimate against
 * GetVirtualMemoryUpperLimit. WriteToRegistry renames legacy entries, stores the lists and records
 * an overflow flag. Changes to the power-on mode and to SelectionOverflow raise events, and all
 * diagnostics pass through the ReportMemoryStatus overloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Agilent.SA.InstInterfaces;

using System.Diagnostics;

using Agilent.SA.Utils;
using Agilent.SA.WindowsAPI;


namespace Agilent.SA.IACUI
{
    /// <summary>
    /// Provides application preload configuration to the System App
    /// </summary>
    /// <remarks>
    /// This class exposes the installed application and memory consumption
    /// of each application to the System App configuration dialog
    /// </remarks>
    public class ApplicationPreloadConfig : IApplicationPreloadConfig
    {
        /// <summary>
        /// Application container from the service provider; its Catalog supplies the licensed apps
        /// and decides whether the LTE renames in AdjustBWCEntries apply.
        /// </summary>
        private IApplicationContainer _iac;
        /// <summary>
        /// Keyed by ScpiLongName, falling back to ScpiName; a name missing here counts as not
        /// licensed and adds zero growth and zero max usage to any memory estimate.
        /// </summary>
        private Dictionary<string, IApplicationInfo> _installedAndLicensedInternalApps;
        /// <summary>
        /// Launch order written back to the registry; only names present in
        /// _installedAndLicensedInternalApps are added while parsing.
        /// </summary>
        private List<String> _orderedLicensedApps;
        /// <summary>
        /// Apps marked for preloading; the constructor and WriteToRegistry both add the power-on
        /// app to it, even if that pushes the estimate past the limit.
        /// </summary>
        private List<String> _preloadApps;

        /// <summary>
        /// Held by WriteToRegistry and the SelectionOverflow setter; exposed through SyncLock so
        /// callers can serialize their own work against these.
        /// </summary>
        private object _syncLock = new object();
        public object SyncLock { get { return _syncLock; } }

        private string _instrumentType = string.Empty;

        public ApplicationPreloadConfig()
        {
            _iac = InstrumentServiceProvider.GetService<IApplicationContainer>();
            AssertUtil.DebugAssert("ApplicationPreloadConfig constructor", _iac != null, "failed to get IApplicationContainer");

            //get power on mode
            _powerOnMode = Xsa.InstConfiguration.RegHelper.PowerOnMode;

            //InternalApps
            _installedAndLicensedInternalApps = GetLicensedInternalApps();
            _installedInternalApps = GetInstalledInternalApps();

            //Get data from registry
            List<string> appsInRegistry;
            List<String> orderedApps;
            List<String> preloadApps;
            // Fills the three lists in one pass over the registry, then appends licensed apps that
            // the registry did not list.
            GetLicensedAppsFromRegistry(_installedAndLicensedInternalApps, out appsInRegistry, out orderedApps, out preloadApps);

            _appsInRegistry = appsInRegistry;
            _orderedLicensedApps = orderedApps;
            _preloadApps = preloadApps;

            // Repairs a stale power-on mode: if the saved name is no longer licensed, it becomes
            // the first preload app, else the first licensed app. With no licensed apps at all,
            // the stale name is kept. Example: saved "X", preload [A, B] gives "A".
            if (_powerOnMode != "NONE")
            {
                //Validate Power On mode
                if (!_orderedLicensedApps.Contains(_powerOnMode))
                    if (_preloadApps.Count > 0) //First preload app
                        _powerOnMode = _preloadApps[0];
                    else if (_orderedLicensedApps.Count > 0) //First licensed app
                        _powerOnMode = _orderedLicensedApps[0];

                //Make sure that powerOn mode is in the preloadList
                if (_orderedLicensedApps.Contains(_powerOnMode) && !_preloadApps.Contains(_powerOnMode))
                    _preloadApps.Add(_powerOnMode);
            }      
        }

        #region Installed application access
        /// <summary>
        /// LicensedInternalApps is used by SystemApp GUI ListView to populate checkbox and description
        /// </summary>
        public Dictionary<string, IApplicationInfo> InstalledAndLicensedInternalApps
        {
            get { return _installedAndLicensedInternalApps; }
        }

        //list is used for configuring application sequence 
        public List<string> OrderedLicensedApps
        {
            get { return _orderedLicensedApps; }
        }

        public List<string> PreloadApps
        {
            get { return _preloadApps; }
        }

        private string _powerOnMode = string.Empty;
        public string PowerOnMode
        {
            get { return _powerOnMode; }
            set
            {
                // Accepts only a licensed name or "NONE"; any other value is dropped silently and
                // raises nothing. Contains here is case-sensitive.
                if (_orderedLicensedApps.Contains(value) || value == "NONE")
                {
                    if (_powerOnMode != value)
                    {
                        _powerOnMode = value;
                        // Copies the delegate to a local so that a subscriber removed between the
                        // null test and the call cannot leave a null to invoke.
                        EventHandler handler = PowerOnModeChanged;
                        if (handler != null)
                        {
                            handler(this, EventArgs.Empty);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Memory usage model and parameters which are determined empirically
        /// </summary>
        private static long VIRTUAL_MEMORY_BASE_INST_XPx86 = 1502646272; //measured on XPx86
        /// <summary>
        /// Byte counts; both 32-bit base values are equal, so the OS-version branch in
        /// GetVirtualMemoryBaseInst gives the same result either way.
        /// </summary>
        private static long VIRTUAL_MEMORY_BASE_INST_W7x86 = 1502646272; //measured on W7x86
        private static long VIRTUAL_MEMORY_BASE_INST_x64 = 2437477171; //measured on winxq64 target

        /// <summary>
        /// 2600 MiB, i.e. 2,726,297,600 bytes; the (long) cast keeps the multiplication out of int
        /// range.
        /// </summary>
        private static long VIRTUAL_MEMORY_UPPER_LIMIT_XPx86 = (long)2600 * 1024 * 1024;  // measured XPx86
        private static long VIRTUAL_MEMORY_UPPER_LIMIT_W7x86 = (long)2600 * 1024 * 1024;  // measured W7x86
        /// <summary>
        /// 12 GiB; without the leading cast, 12 * 1024^3 would overflow int.
        /// </summary>
        private static long VIRTUAL_MEMORY_UPPER_LIMIT_x64 = (long)12 * 1024 * 1024 * 1024;

        /// <summary>
        /// Physical memory the machine is assumed to have; GetVirtualMemoryUpperLimitForSpeed
        /// subtracts any shortfall from this figure.
        /// </summary>
        private static long STANDARD_PHYSICAL_MEMORY_XPx86 = 4 * (long)1024 * 1024 * 1024;
        private static long STANDARD_PHYSICAL_MEMORY_W7x86 = 4 * (long)1024 * 1024 * 1024;
        private static long STANDARD_PHYSICAL_MEMORY_x64 = 8 * (long)1024 * 1024 * 1024;

        /// <summary>
        /// Zero, so the licensed branch in GetVirtualMemoryBaseInst leaves the base unchanged.
        /// </summary>
        private static long BBIQ_ADDITIONAL_MEMORY = 0;
        /// <summary>
        /// Floor of 150 MiB for the peak term in GetTotalVirtualMemoryEstimate, so even an empty
        /// list or apps with small peaks reserve this much above total growth.
        /// </summary>
        private static long MIN_DIFF_OF_MAXUSAGE_AND_GROWTH = 150 * 1024* 1024;

        /// <summary>
        /// Picks the measured base instrument footprint: the x64 value for a 64-bit process,
        /// otherwise by OS major version (below 6 versus 6 and above).
        /// </summary>
        public long GetVirtualMemoryBaseInst()
        {
            long virtualMemoryBaseInst = 0;
            if (Environment.Is64BitProcess)
            {
                virtualMemoryBaseInst = VIRTUAL_MEMORY_BASE_INST_x64;
            }
            else
            {
                if (Environment.OSVersion.Version.Major < 6)
                {
                    virtualMemoryBaseInst = VIRTUAL_MEMORY_BASE_INST_XPx86;
                }
                else
                {
                    virtualMemoryBaseInst = VIRTUAL_MEMORY_BASE_INST_W7x86;
                }
            }

            if (IoUtils.BbiqIsLicensed)
            {
                virtualMemoryBaseInst += BBIQ_ADDITIONAL_MEMORY;
            }

            return virtualMemoryBaseInst;
        }

        /// <summary>
        /// With disk access allowed, returns the fixed per-platform limit. Otherwise it uses the
        /// system commit headroom plus this process's private bytes minus a 400 MiB buffer, capped
        /// at that fixed limit. Example on x64: limit 16 GiB, committed 10 GiB, private 1 GiB gives
        /// 6 + 1 - 0.39 ≈ 6.6 GiB, below the 12 GiB cap.
        /// </summary>
        public long GetVirtualMemoryUpperLimit()
        {
            long virtualMemoryUpperLimit;
            if (LicenseUtil.IsDiskAccessAllowed)
            {
                virtualMemoryUpperLimit = GetVirtualMemoryUpperLimitWithSwapSpace();
            }
            else
            {
                long commitLimit = WinNtDll.GetTotalCommitLimitBytes();
                long committed = WinNtDll.GetTotalCommittedBytes();

                long availableVirtualMemory = commitLimit - committed;
                // The process's own private bytes are added back because they are already counted
                // in the committed total but belong to the instance being sized.
                long currentSize = System.Diagnostics.Process.GetCurrentProcess().PrivateMemorySize64;
                // 400 MiB; the (long) factor is applied last, but 100 * 1024 * 1024 still fits in
                // int.
                long buffer = 100 * 1024 * 1024 * (long)4; //That's about how much a newly updated machine appears to need (at minimum) to keep from crashing. 

                virtualMemoryUpperLimit = availableVirtualMemory + currentSize - buffer;
                virtualMemoryUpperLimit = Math.Min(virtualMemoryUpperLimit, GetVirtualMemoryUpperLimitWithSwapSpace());
            }

            // An optional signed byte offset from app settings; a missing or non-numeric value
            // fails TryParse and leaves the limit untouched.
            String adjustment = XsaConfigUtil.AppSettings["MemoryUpperLimitAdjustment"];
            long offset = 0;
            if (Int64.TryParse(adjustment, out offset))
            {
                virtualMemoryUpperLimit = virtualMemoryUpperLimit + offset;                
            }

            // Clamped to zero, so a large negative adjustment or exhausted commit headroom gives a
            // limit of 0 rather than a negative one.
            virtualMemoryUpperLimit = Math.Max(0, virtualMemoryUpperLimit);
            return virtualMemoryUpperLimit;
        }

        private long GetVirtualMemoryUpperLimitWithSwapSpace()
        {
            long virtualMemoryUpperLimit;
            if (Environment.Is64BitProcess)
            {
                virtualMemoryUpperLimit = VIRTUAL_MEMORY_UPPER_LIMIT_x64;
            }
            else
            {
                if (Environment.OSVersion.Version.Major < 6)
                {
                    virtualMemoryUpperLimit = VIRTUAL_MEMORY_UPPER_LIMIT_XPx86;
                }
                else
                {
                    virtualMemoryUpperLimit = VIRTUAL_MEMORY_UPPER_LIMIT_W7x86;
                }
            }
            return virtualMemoryUpperLimit;
        }
        /// <summary>
        /// Tightens the per-instance limit: it subtracts any RAM shortfall against the standard
        /// size, then 1 GiB for each enabled instance beyond the first. Example on x64: standard 8
        /// GiB, actual 6 GiB, 3 instances gives limit - 2 GiB - 2 GiB. The result is not clamped
        /// and can be negative.
        /// </summary>
        public long GetVirtualMemoryUpperLimitForSpeed()
        {
            // 1 GiB; 1 * 1024^3 still fits in int before widening to long.
            long aSinglexSAMemoryLarger = 1 * 1024 * 1024 * 1024; 

            long virtualMemoryUpperLimit = GetVirtualMemoryUpperLimit();   //per instance limit
            long standardMemory = GetStandardPhysicalMemorySize();        //assume machine is what it advertises
            long actualMemory = GetActualPhysicalMemorySize();            //machine is what it really is 
            int xsaInstances = GetNumEnabledXsaInstances();               // in machine

            if (actualMemory < standardMemory)
            { 
                long missingMemory = standardMemory - actualMemory;
                virtualMemoryUpperLimit -= missingMemory;      
                           
            }

            if (xsaInstances > 1)
            {
                virtualMemoryUpperLimit -= (xsaInstances - 1) * aSinglexSAMemoryLarger;
            }

            return virtualMemoryUpperLimit;
        }

        /// <summary>
        /// Sums the Capacity of every Win32_PhysicalMemory instance through WMI. On any exception
        /// it falls back to 4 GiB, whatever the platform.
        /// </summary>
        private long GetActualPhysicalMemorySize()
        {
            long actualSize = 0;
            try
            {
                //get memory
                using (System.Management.ManagementClass wmi = new System.Management.ManagementClass("Win32_PhysicalMemory"))
                using (System.Management.ManagementObjectCollection instances = wmi.GetInstances())
                {
                    foreach (System.Management.ManagementObject item in instances)
                    {
                        using (item)
                        {
                            // WMI returns Capacity as a boxed UInt64; it must be unboxed as ulong
                            // before converting, since unboxing straight to long throws
                            // InvalidCastException.
                            actualSize += (long)(ulong)item["Capacity"];
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                AssertUtil.DebugAssert("GetActualPhysicalMemory", false, "failed to get actualSize.", string.Empty, exc);
                actualSize = STANDARD_PHYSICAL_MEMORY_XPx86; 
            }

            return actualSize;
        }

        /// <summary>
        /// Same 64-bit / OS-version selection as the base and upper-limit lookups, applied to the
        /// standard physical memory constants.
        /// </summary>
        private long GetStandardPhysicalMemorySize()
        {
            long standardSize;
            if (Environment.Is64BitProcess)
            {
                standardSize = STANDARD_PHYSICAL_MEMORY_x64;
            }
            else
            {
                if (Environment.OSVersion.Version.Major < 6)
                {
                    standardSize = STANDARD_PHYSICAL_MEMORY_XPx86;
                }
                else
                {
                    standardSize = STANDARD_PHYSICAL_MEMORY_W7x86;
                }
            }
            return standardSize;
        }

        /// <summary>
        /// Counts enabled configurations only when multiple instances are allowed, else 1. A count
        /// of 0 leads to no per-instance reduction in GetVirtualMemoryUpperLimitForSpeed.
        /// </summary>
        private int GetNumEnabledXsaInstances()
        {
            int xsaInstances;
            Keysight.SA.InstConfInterfaces.IxSAConfiguration config = InstrumentServiceProvider.GetService<Keysight.SA.InstConfInterfaces.IxSAConfiguration>();

            // The assert only reports the failure; config is dereferenced right after, so a
            // missing service throws NullReferenceException.
            AssertUtil.DebugAssert("GetNumXsaInstancesOnMachine", config != null, "Cannot find IxSAConfiguration!");

            if (config.AllowMultiInstance)
            {
                string[] configNames = config.GetEnabledConfigurationNames();
                xsaInstances = configNames.Length;
            }
            else
            {
                xsaInstances = 1;
            }

            return xsaInstances;
        }


        /// <summary>
        /// Returns 0 for any name that is not licensed; GetMemoryMaxUsageByApp below follows the
        /// same rule.
        /// </summary>
        public long GetMemoryGrowthByApp(string scpiName)
        {
            long growth = 0;
            IApplicationInfo internalAppInfo;
            if (_installedAndLicensedInternalApps.TryGetValue(scpiName, out internalAppInfo))
            {
                growth = internalAppInfo.EstimatedMemoryGrowth;
            }
            return growth;
        }

        public long GetMemoryMaxUsageByApp(string scpiName)
        {
            long maxUsage = 0;
            IApplicationInfo internalAppInfo;
            if (_installedAndLicensedInternalApps.TryGetValue(scpiName, out internalAppInfo))
            {
                maxUsage = internalAppInfo.EstimatedMemoryMaxUsage;
            }
            return maxUsage;
        }

        public long GetVirtualMemoryUsedByAllPreloadApps()
        {
            return GetTotalVirtualMemoryEstimate(_preloadApps);
        }

        /// <summary>
        /// Estimate = base footprint + sum of each app's growth + the largest (maxUsage - growth)
        /// among the apps, never below 150 MiB. Only one app is assumed to peak at a time. Example:
        /// A growth 300 MB, max 700 MB; C growth 200 MB, max 300 MB; gives base + 500 + max(150,
        /// 400, 100) = base + 900 MB. Duplicate names are counted twice.
        /// </summary>
        public long GetTotalVirtualMemoryEstimate(List<string> scpiNames)
        {
            ReportMemoryStatus("Calculate memory usage", scpiNames,TraceLevel.Verbose);
            long totalGrowthOfAllApp = 0;
            long maxDiffOfMaxUsageAndGrowth = MIN_DIFF_OF_MAXUSAGE_AND_GROWTH;
            long total;

            totalGrowthOfAllApp = GetVirtualMemoryBaseInst();
            ReportMemoryStatus("Calculate memory usage","BaseInst", totalGrowthOfAllApp, TraceLevel.Verbose);
            

            foreach (string scpiName in scpiNames)
            {
                long growth = GetMemoryGrowthByApp(scpiName);
                totalGrowthOfAllApp += growth;
                long maxUsage = GetMemoryMaxUsageByApp(scpiName);

                long diff = maxUsage - growth;
                if (maxDiffOfMaxUsageAndGrowth < diff)
                {
                    maxDiffOfMaxUsageAndGrowth = diff;
                }

                ReportMemoryStatus("Calculate memory usage",scpiName, growth, maxUsage, maxDiffOfMaxUsageAndGrowth, TraceLevel.Verbose);
            }

            total  = totalGrowthOfAllApp  + maxDiffOfMaxUsageAndGrowth;
            ReportMemoryStatus("Calculate memory usage", "Total", total, TraceLevel.Verbose);
            return total;

        }

        public long GetVirtualMemoryAvailable()
        {
            // Zero whenever the preload estimate meets or exceeds the limit; WriteToRegistry turns
            // that into the overflow flag.
            long availableVirtualMemory = GetVirtualMemoryUpperLimit() - GetVirtualMemoryUsedByAllPreloadApps();
            availableVirtualMemory = Math.Max(availableVirtualMemory, 0);
            return availableVirtualMemory;
        }
        #endregion

        #region Access to registry content
        private Dictionary<string, IApplicationInfo> _installedInternalApps = null;
        public Dictionary<string, IApplicationInfo> InstalledInternalApps
        {
            get { return _installedInternalApps; }
        }

        private List<string> _appsInRegistry = null;
        public List<string> AppsInRegistry
        {
            get { return _appsInRegistry; }
        }

        /// <summary>
        /// Collects the built-in, enabled applications of the catalog
        /// - used by SystemApp GUI ListView to populate checkbox, scpi name, and description
        /// The key is the ScpiLongName, or the ScpiName when no long name is given
        /// </summary>
        private Dictionary<string, IApplicationInfo> GetLicensedInternalApps()
        {
            //Get list of all installed internal applications
            var allInternalApps = new Dictionary<string, IApplicationInfo>();
            // Only built-in, enabled catalog entries count as licensed; when two entries share a
            // key, the first one enumerated wins.
            foreach (var item in _iac.Catalog.Values)
            {
                var ai = item as IApplicationInfo;
                if (ai.BuiltIn && ai.Enabled)
                {
                    string scpiName = !String.IsNullOrEmpty(ai.ScpiLongName) ? ai.ScpiLongName : ai.ScpiName;
                    if (!allInternalApps.ContainsKey(scpiName))
                        allInternalApps.Add(scpiName, ai);
                }
            }
            ReportMemoryStatus("Licensed Internal App", allInternalApps.Keys, TraceLevel.Info);

            return allInternalApps;
        }

        /// <summary>
        /// Collects every installed built-in application, licensed or not, keyed as the licensed
        /// ones are
        /// </summary>
        private Dictionary<string, IApplicationInfo> GetInstalledInternalApps()
        {
            var installedApps = new Dictionary<string, IApplicationInfo>();
            // Same keying as the licensed set but without the Enabled test, so it also holds
            // installed apps that are not licensed.
            foreach (IApplicationInfo ai in InstrumentServiceProvider.SafeGetService<IApplicationFinder>().InstalledApplications.Values)
            {
                string scpiName = !String.IsNullOrEmpty(ai.ScpiLongName) ? ai.ScpiLongName : ai.ScpiName;
                if (ai.BuiltIn && !installedApps.ContainsKey(scpiName))
                    installedApps.Add(scpiName, ai);
            }
            return installedApps;
        }

        /// <summary>
        /// Populate orderedApps and preloadApps such that powerOnMode app is 
        /// 1. the first item in the two lists and 
        /// 2. it is included in preloadApps if there's enough room
        /// </summary>
        /// <param name="licensedApps"></param>
        /// <param name="allAppsInRegistry"></param>
        /// <param name="orderedApps"></param>
        /// <param name="preloadApps"></param>
        private void GetLicensedAppsFromRegistry(Dictionary<string, IApplicationInfo> licensedApps,
                                                 out List<string> allAppsInRegistry,
                                                 out List<String> orderedApps, out List<String> preloadApps)
        {
            //Get list of all applications registered in registry
            allAppsInRegistry = new List<string>();
            orderedApps = new List<String>();
            preloadApps = new List<String>();

            // Each entry is expected as "name,bool". Entries that do not split into exactly two
            // non-empty parts are skipped. An unparseable flag means not preloaded, and a repeated
            // name keeps its first position.
            string[] appList = Xsa.InstConfiguration.RegHelper.ApplicationList;
            for (int i = 0; i < appList.Length; i++)
            {
                // RemoveEmptyEntries means "A,,true" splits into two parts and is accepted, while
                // "A," splits into one and is dropped.
                string[] appAndValue = appList[i].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (appAndValue.Length == 2)
                {
                    string scpiName = appAndValue[0].Trim();

                    //All listed
                    if (!allAppsInRegistry.Contains(scpiName))
                        allAppsInRegistry.Add(scpiName);

                    //Licensed apps
                    if (!licensedApps.ContainsKey(scpiName))
                        continue;

                    //Ordered List
                    if (!orderedApps.Contains(scpiName))
                        orderedApps.Add(scpiName);

                    //Preload List
                    bool preload;
                    if (Boolean.TryParse(appAndValue[1].Trim(), out preload))
                    {
                        if (preload)
                        {
                            if (!preloadApps.Contains(scpiName))
                                preloadApps.Add(scpiName);
                        }
                    }
                }
            }

            //Put power on mode app first if available
            if (licensedApps.ContainsKey(_powerOnMode))
            {
                // Runs first so that, if the power-on app was not already listed, PickupApp
                // inserts it at index 0 and it gets the first memory check. An app already listed
                // keeps its registry position.
                PickupApp(_powerOnMode, orderedApps, preloadApps);
            }

            //go thru all other apps, find the ones install now and was missing before
            foreach (var scpiName in licensedApps.Keys)
            {
                // Appends licensed apps the registry did not list, in dictionary enumeration
                // order; each is preloaded only if it still fits.
                PickupApp(scpiName, orderedApps, preloadApps);
            }
            ReportMemoryStatus("All Apps in Registry", allAppsInRegistry, TraceLevel.Info);
            ReportMemoryStatus("Ordered App List", orderedApps, TraceLevel.Info);
            ReportMemoryStatus("Pre-load App List", preloadApps, TraceLevel.Info);
        }


        /// <summary>
        /// Adds scpiName to the order once: at the front if it matches the power-on mode
        /// case-insensitively, else at the end. It is then added to the preload list only if the
        /// estimate including it stays strictly below the upper limit.
        /// </summary>
        private void PickupApp(string scpiName, List<string> orderedAppsList, List<string> preloadAppsList)
        {
            if (orderedAppsList.Contains(scpiName)) // already picked up
                return;

            //Ordered Apps List
            if (String.Compare(scpiName, _powerOnMode, true) == 0)     //if power on mode
                orderedAppsList.Insert(0, scpiName);  //Put it first
            else
                orderedAppsList.Add(scpiName);        //Put it last

            List<String> testList = new List<string>();
            testList.AddRange(preloadAppsList);
            testList.Add(scpiName);
            // Tests a copy so the real preload list only changes when the candidate fits.
            long memoryEstimate = GetTotalVirtualMemoryEstimate(testList);

            if (memoryEstimate < GetVirtualMemoryUpperLimit())
            {
                preloadAppsList.Add(scpiName);  //add it to preload
                ReportMemoryStatus("Application fits in memory", scpiName, memoryEstimate, GetVirtualMemoryUpperLimit());
            }
            else
            {
                ReportMemoryStatus("No room in memory for application", scpiName, memoryEstimate, GetVirtualMemoryUpperLimit(), TraceLevel.Warning);
                //Nothing printed to the user -- this is system startup, not a user action
            }
        }

        /// <summary>
        /// Trims an over-full preload list. The power-on app is kept unconditionally if licensed
        /// and preloaded. The remaining preload apps are then walked in launch order, keeping each
        /// one whose addition stays below the limit. An app that does not fit is dropped, but
        /// later, smaller apps can still be kept.
        /// </summary>
        public void DisablePreloadingIfMemoyOverflows()
        {
            List<string> appsToBeKept = new List<string>();


            if (_orderedLicensedApps.Contains(_powerOnMode) && _preloadApps.Contains(_powerOnMode))
                appsToBeKept.Add(_powerOnMode);

            for (int i = 0; i < _orderedLicensedApps.Count; i++)
            {
                string appName = _orderedLicensedApps[i];
                if (_preloadApps.Contains(appName))
                {
                    // Skipped because it was already added to appsToBeKept ahead of the loop, so
                    // it is neither counted twice nor removed.
                    if (String.Compare(appName, _powerOnMode, true) == 0) // power on app already in the list
                        continue;

                    List<String> testList = new List<string>(appsToBeKept);
                    testList.Add(appName);
                    long memoryEstimate = GetTotalVirtualMemoryEstimate(testList);

                    if (memoryEstimate < GetVirtualMemoryUpperLimit())
                    {
                        appsToBeKept.Add(appName);
                        ReportMemoryStatus("Application still fits in memory", appName, memoryEstimate, GetVirtualMemoryUpperLimit());
                    }
                    else
                    {
                        // Removing from _preloadApps is safe here because the loop walks
                        // _orderedLicensedApps, a different list.
                        _preloadApps.Remove(appName);
                        ReportMemoryStatus("No room in memory for application, removing from Pre-load list", appName, memoryEstimate, GetVirtualMemoryUpperLimit(), TraceLevel.Warning);
                    }
                }

            }
        }

        /// <summary>
        /// Write application order, preload list and power on mode to the registry
        /// </summary>
        public void WriteToRegistry()
        {
            // The lock covers the in-place list edits and the registry writes, but not the
            // advisory message that follows.
            lock (_syncLock)
            {
                // Legacy names are renamed in both lists, so an entry in _preloadApps still
                // matches its entry in the order when flags are computed below.
                AdjustBWCEntries(_orderedLicensedApps);
                AdjustBWCEntries(_preloadApps);

                //Put power on mode in preloadList, unless it's NONE entry
                if (!_preloadApps.Contains(_powerOnMode) && _powerOnMode != "NONE")
                    _preloadApps.Add(_powerOnMode);

                string[] appList = new string[_orderedLicensedApps.Count];

                //loop to create and fill the list
                for (int i = 0; i < _orderedLicensedApps.Count; i++)
                {
                    var scpiName = _orderedLicensedApps[i];
                    //scpiName, true/false
                    bool isPreload = _preloadApps.Contains(scpiName);
                    // bool.ToString gives "True" or "False", which Boolean.TryParse reads back
                    // when the registry list is parsed.
                    appList[i] = scpiName + "," + isPreload.ToString();
                }

                //WriteToRegistry
                Xsa.InstConfiguration.RegHelper.PowerOnMode = _powerOnMode;
                Xsa.InstConfiguration.RegHelper.ApplicationList = appList;
                int overflow = 0;
                // Recomputes the limit and estimate at save time and stores 1 when the preload set
                // no longer fits, otherwise 0.
                if (GetVirtualMemoryAvailable() > 0)
                {
                    overflow = 0;
                }
                else
                {
                    overflow = 1;
                }
                Xsa.InstConfiguration.RegHelper.SetKeyValue<int>(Xsa.InstConfiguration.RegistryKeys.CalenderData, "PreloadVMOverflow", overflow, "", false);
            }

            //Message advisory
            ISAResourceManagerFactory resourceManagerFactory = InstrumentServiceProvider.GetService<ISAResourceManagerFactory>();
            // The saved message is posted only when both services are present; otherwise saving
            // completes silently.
            IMessageService messageService = InstrumentServiceProvider.GetService<IMessageService>();
            if (resourceManagerFactory != null && messageService != null)
            {
                ISAResourceManager resourceManager = resourceManagerFactory.GetResourceManager("BaseInstrument");
                messageService.PostAdvisoryMsg(resourceManager.GetMessage("SystemApp.ConfigAppSaved"));
            }
        }

        #endregion

        #region Back compatibility
        /// <summary>
        /// Maps each legacy name to its current one. If the new name is already present, the old
        /// entry is removed; otherwise it is renamed in place, keeping its position. IndexOf finds
        /// only the first occurrence. Example: [RECeiver, IFANalyzer] becomes [EMI] because
        /// RECeiver is renamed first and IFANalyzer is then removed.
        /// </summary>
        private void AdjustBWCEntries(List<String> scpiNames)
        {
            //GSM->EDGEGSM
            int gsmIndex = scpiNames.IndexOf("GSM");
            if (gsmIndex >= 0)
            {
                int edgeGsmIndex = scpiNames.IndexOf("EDGEGSM");
                if (edgeGsmIndex >= 0)
                {
                    scpiNames.RemoveAt(gsmIndex);
                }
                else
                {
                    scpiNames[gsmIndex] = "EDGEGSM";
                }
            }

            //SANalyzer->SCPILC
            int saIndex = scpiNames.IndexOf("SANalyzer");
            if (saIndex >= 0)
            {
                int scpiLcIndex = scpiNames.IndexOf("SCPILC");
                if (scpiLcIndex >= 0)
                {
                    scpiNames.RemoveAt(saIndex);
                }
                else
                {
                    scpiNames[saIndex] = "SCPILC";
                }
            }

            //Receiver->EMI
            int recIndex = scpiNames.IndexOf("RECeiver");
            if (recIndex >= 0)
            {
                int emiIndex = scpiNames.IndexOf("EMI");
                if (emiIndex >= 0)
                {
                    scpiNames.RemoveAt(recIndex);
                }
                else
                {
                    scpiNames[recIndex] = "EMI";
                }
            }

            //IFANalyzer->EMI
            int ifaIndex = scpiNames.IndexOf("IFANalyzer");
            if (ifaIndex >= 0)
            {
                int emiIndex = scpiNames.IndexOf("EMI");
                if (emiIndex >= 0)
                {
                    scpiNames.RemoveAt(ifaIndex);
                }
                else
                {
                    scpiNames[ifaIndex] = "EMI";
                }
            }

            //APD->EMI

            int apdIndex = scpiNames.IndexOf("APD");
            if (apdIndex >= 0)
            {
                int emiIndex = scpiNames.IndexOf("EMI");
                if (emiIndex >= 0)
                {
                    scpiNames.RemoveAt(apdIndex);
                }
                else
                {
                    scpiNames[apdIndex] = "EMI";
                }
            }

            //LTE -> LTEAFDD or LTEVSA	->	LTEVSA -> LTETDDVSA

            int lteIndex = scpiNames.IndexOf("LTE");
            // This rename applies only when the catalog has no LTEVSA entry.
            if (lteIndex >= 0 && !_iac.Catalog.ContainsKey("LTEVSA"))
            {
                //back compability LTE to LTEVSA
                int lteAFDDIndex = scpiNames.IndexOf("LTEAFDD");
                if (lteAFDDIndex >= 0)
                {
                    scpiNames.RemoveAt(lteIndex);
                }
                else
                {
                    scpiNames[lteIndex] = "LTEAFDD";
                }
            }

            int lteTDDIndex = scpiNames.IndexOf("LTETDD");
            // Same pattern for LTETDD, applied only when the catalog has no TDDLTEVSA entry.
            if (lteTDDIndex >= 0 && !_iac.Catalog.ContainsKey("TDDLTEVSA"))
            {
                //back compability LTE to LTEVSA
                int lteATDDIndex = scpiNames.IndexOf("LTEATDD");
                if (lteATDDIndex >= 0)
                {
                    scpiNames.RemoveAt(lteTDDIndex);
                }
                else
                {
                    scpiNames[lteTDDIndex] = "LTEATDD";
                }
            }
        }
        #endregion

        #region Events
        public event EventHandler AppSelectionOverflowValueChanged;
        public event EventHandler PowerOnModeChanged;
        #endregion

        #region private members
        private bool _selectionOverflow = false;
        /// <summary>
        /// Changes and the event are handled under _syncLock, so handlers run while the lock is
        /// held; a handler on the same thread can still re-enter it.
        /// </summary>
        public bool SelectionOverflow
        {
            get
            {
                return _selectionOverflow;
            }
            set
            {
                lock (_syncLock)
                {
                    if (_selectionOverflow != value)
                    {
                        _selectionOverflow = value;
                        if (AppSelectionOverflowValueChanged != null)
                            AppSelectionOverflowValueChanged(this, EventArgs.Empty);
                    }
                }
            }
        }

        //Send point to the showDataLog
        static TraceSwitch _debugSwitch = new DiagTraceSwitch("AppMemoryConfig",
                "Control debug output verbosity for computing application memory demands", "2");
        /// <summary>
        /// Every ReportMemoryStatus overload drops messages whose level is above this switch's
        /// Level.
        /// </summary>
        public static TraceSwitch DebugSwitch
        {
            get
            {
                return _debugSwitch;
            }
        }

        /// <summary>
        /// Base sink that others forward to. It writes a code marker through IDiagRuntimeData when
        /// that service exists, else a Trace line under the switch's display name. A parameter that
        /// contains a comma is quoted so it stays one field after the "msg, " separator.
        /// </summary>
        public static void ReportMemoryStatus(String msg, string paramInfo = "", TraceLevel level = TraceLevel.Info)
        {
            if (level > _debugSwitch.Level)
                return;

            IDiagRuntimeData diagRuntimedata = InstrumentServiceProvider.GetService<IDiagRuntimeData>();
            if (diagRuntimedata != null)
            {
                diagRuntimedata.AddCodeMarker(DiagRuntimeCategory.StandardKit, DebugSwitch.DisplayName + " - " + msg, paramInfo);
            }
            else
            {
                if (String.IsNullOrEmpty(paramInfo))
                {
                    Trace.WriteLine(msg, _debugSwitch.DisplayName);
                }
                else
                {
                    if (paramInfo.Contains(","))   // quote strings with commas
                        paramInfo = "\"" + paramInfo + "\"";
                    Trace.WriteLine(msg + ", " + paramInfo, _debugSwitch.DisplayName);
                }
            }
        }

        public static void ReportMemoryStatus(String msg, IEnumerable<String> appList, TraceLevel level = TraceLevel.Info)
        {
            if (level > _debugSwitch.Level)
                return;

            StringBuilder sb = new StringBuilder();
            foreach (string s in appList)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(s);
            }
            // Forwards with TraceLevel.Off (0) so the inner level test always passes; the caller's
            // level was already checked above.
            ReportMemoryStatus(msg, sb.ToString(), TraceLevel.Off);

        }

        public static void ReportMemoryStatus(String msg, string scpiName, long totalEstimate, long memoryLimit, TraceLevel level = TraceLevel.Info)
        {
            if (level > _debugSwitch.Level)
                return;

            // Formats the candidate's running estimate and the limit into one parameter string,
            // then forwards with Off as the list overload does.
            ReportMemoryStatus(msg, String.Format("Cummulative memory usage including {0} = {1}, limit = {2}",
                                                       scpiName, totalEstimate, memoryLimit), TraceLevel.Off);
        }


        public static void ReportMemoryStatus(String msg, string valueName, long value, TraceLevel level = TraceLevel.Verbose)
        {
            if (level > _debugSwitch.Level)
                return;

            // Formats a single "name = value" pair and forwards it with Off, so the level test is
            // made only once.
            ReportMemoryStatus(msg, String.Format("{0} = {1}", valueName, value), TraceLevel.Off);
        }

        public static void ReportMemoryStatus(String msg, 
                                              string scpiName, long growth, 
                                              long maxUsage,long maxDiffOfMaxUsageAndGrowth,
                                              TraceLevel level = TraceLevel.Verbose)
        {
            if (level > _debugSwitch.Level)
                return;

            // Formats one step of GetTotalVirtualMemoryEstimate, including the running maximum
            // peak term, and forwards it with Off.
            ReportMemoryStatus(msg, String.Format("Application={0}, growth={1}, maxUsage={2}, maxDiff={3}", scpiName, growth, maxUsage, maxDiffOfMaxUsageAndGrowth), TraceLevel.Off);
        }
        #endregion

    }
}
