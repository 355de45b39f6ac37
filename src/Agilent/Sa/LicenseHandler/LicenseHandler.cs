/*
 * Provides the instrument's licensing service. It connects to AgilentLicenseProvider (ALP) with
 * timed retries, subscribes to its license events and creates four provider caches: installed ALP
 * licenses, bundle authorizations, service enables and modular-SA modules. Physical license
 * objects come from factory assemblies or from reflection over license types. Definitions that
 * nothing licenses yet are parked in a sorted uninstalled list and promoted when a matching
 * license turns up. Logical licenses are loaded from assemblies and keyed by feature, and
 * installation questions are answered by asking the caches in a fixed order. ALP events that
 * arrive before startup completes are queued and replayed later, and Dispose waits for in-flight
 * events before finishing ALP.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

using Keysight.Ccl.Licensing.Api.Full;

using Agilent.Sa.SystemBase;
using Agilent.SA.InstInterfaces;
using Agilent.SA.LicenseCommonInterfaces;
using Agilent.SA.LicenseHandlerInterfaces;
using Agilent.SA.LogicalLicenseInterfaces;
using Agilent.SA.PhysicalLicenseInterfaces;
using Agilent.SA.PhysicalLicenses;
using Agilent.SA.SystemInternal;
using Agilent.SA.Utils;

using Xsa.InstConfiguration;
using Xsa.SystemConfig;
using Keysight.SA.InstConfInterfaces;

namespace Agilent.SA.LicenseHandler
{
    /// <summary>
    /// Remote callers reach this single instance by reference, and InitializeLifetimeService
    /// returning null keeps the remoting lease from expiring. Most members read the provider caches
    /// created at the end of the constructor, so they expect construction to have finished.
    /// </summary>
    public class LicenseHandler : MarshalByRefObject, IInstrumentService, ILicenseHandler, ILogicalLicenseHandler, IDisposable
    {
        /// <summary>
        /// Fallback version used when an option string gives none and no defined or installed
        /// version is found. It is also the default version of CustomerLicenseInfo rows and of keys
        /// built by ModuleLicenseValidatorProxy. For example, ParseOption("abc") with nothing known
        /// for ABC yields ABC:1.000.
        /// </summary>
        public const string DefaultLicenseVersion = "1.000";
        /// <summary>
        /// Expiration text written into generated license files when the property string carries no
        /// date. It is also the default expiration of synthetic CustomerLicenseInfo rows.
        /// </summary>
        public const string PermanentTag = "permanent";

        /// <summary>
        /// Shared by every instance and by the nested helpers. Its TraceInfo level decides whether
        /// DiagTimer.ConditionallyCreateTimer returns a timer at all, so timing output disappears
        /// together with info tracing.
        /// </summary>
        protected static TraceSwitch m_debug = new Agilent.SA.Utils.DiagTraceSwitch("LicenseHandler", "Control debug output from LicenseHandler instances");

        /// <summary>
        /// Feature and version may be separated by a comma or a colon, so "ABC,2.000" and
        /// "ABC:2.000" parse to the same key.
        /// </summary>
        private static readonly char[] ParseOptionDelimiters = new char[] { ',', ':' };
        /// <summary>
        /// Splits "MODEL-OPT" feature names at the dash. The piece after the dash becomes the
        /// option code, and the piece before it is compared with the model number to decide whether
        /// a row is hardware.
        /// </summary>
        private static readonly char[] FeatureBaseFromOptionDelimiters = new char[] { '-' };
        /// <summary>
        /// AddFeatureField starts a new physical line when the current line plus the next field
        /// would exceed this many characters. The space between them is not counted.
        /// </summary>
        private const int LicenseFile_AddContinuationLineLength = 60;
        /// <summary>
        /// Placed between wrapped lines of a generated license file: a space, a backslash
        /// continuation, a newline and a leading tab.
        /// </summary>
        private static readonly string LicenseFile_LineContinuationString = " \\" + Environment.NewLine + "\t";

        private const string m_defaultPhysicalLicenseFiles = "Agilent.SA.PhysicalLicenses";
        private const string m_defaultLogicalLicenseFiles = "Agilent.SA.LogicalLicenses";

        private const string m_name = "LicensingService";
        /// <summary>
        /// Read once in the constructor. It filters model-based bundles, builds app-setting names
        /// such as "&lt;model&gt;.PhysicalLicenseAssembly", forms physics option features
        /// "&lt;model&gt;-&lt;opt&gt;" and recognizes hardware options.
        /// </summary>
        private readonly string m_modelNumber;
        /// <summary>
        /// Set only when AgilentLicenseProvider.Init succeeds. While it is false, AlpEventInProcess
        /// reports true and InstalledLicensesCache is constructed knowing ALP is unavailable.
        /// </summary>
        private bool m_alpInitialized = false;
        private LicenseDescriptions m_licenseDictionary;
        private IApplicationContainer m_iac;
        private InstalledLicensesCache m_installedLicensesCache;
        private BundleAuthorizedLicenseCache m_bundleAuthorizedLicenseCache;
        private ServiceEnabledLicenseCache m_serviceEnabledLicenseCache;
        private ModularSAModuleLicenseManager m_modularSaLicenseCache;
        private bool m_disposed = false;

        /// <summary>
        /// Blocks until ALP connects or the retry loop gives up. The steps after it run in order
        /// because CreateInstalledLicensesCache reads m_modelNumber and m_alpInitialized, and the
        /// key arrays set by field initializers.
        /// </summary>
        public LicenseHandler()
        {
            // Fixed before the first attempt, so RetryOnAlpInitError measures the whole retry
            // period, including the one-minute sleeps.
            DateTime startTime = DateTime.Now;
            bool appearsRetryable = true;

            // 10 × 60 × 1000 = 600000 ms. With a one-minute sleep after each failed attempt, about
            // eleven attempts fit before RetryOnAlpInitError reports the timeout and the loop
            // stops.
            double timeout = 10 * 60 * 1000; // timeout after 10 minutes

            DiagTimer initAlpTimer = DiagTimer.CreateTimer("AgilentLicenseProvider.Init()",
                                                                        startLevel: TraceLevel.Info, isBoot: true);

            // Without initialized controller secure storage, ALP is never initialized or
            // subscribed to. m_alpInitialized stays false and the handler works with no ALP
            // licenses.
            if (IsControllerSecureStorageInitialized)
            {
                do
                {
                    try
                    {
                        AgilentLicenseProvider.Init();
                        m_alpInitialized = true;
                    }
                    catch (ArgumentException argEx)
                    {
                        // An ArgumentException ends the loop at once without retrying. The timer
                        // is stopped with the exception type name as the reason.
                        MessageLogger.Instance.PublishException("LicenseHandler - ALP.Init() ArgumentException", argEx);

                        initAlpTimer.Stop(argEx.GetType().Name + ", failed to connect");

                        break;
                    }
                    catch (LicenseServerConnectionFailureException ex)
                    {
                        // Connection failures and every other exception share the same retry rule.
                        // The return value decides below whether to sleep and try again or give
                        // up.
                        appearsRetryable = RetryOnAlpInitError(startTime, ex, timeout);
                    }
                    catch (Exception ex)
                    {
                        appearsRetryable = RetryOnAlpInitError(startTime, ex, timeout);
                    }

                    if (!m_alpInitialized)
                    {
                        if (appearsRetryable)
                        {
                            // This sleeps the constructing thread itself, so construction can take
                            // around ten minutes when ALP stays unreachable.
                            System.Threading.Thread.Sleep(1 * 60 * 1000);  // retry after 1 minute
                        }
                        else
                        {
                            // exception or timeout, just give up
                            initAlpTimer.Stop("timed out trying to connect");
                            break;
                        }
                    }
                }
                while (!m_alpInitialized);

                try
                {
                    // Subscription happens even when Init failed. Handlers first pass through
                    // DelayAlpEntryProcessing, so events during startup are only queued. Any
                    // failure here is logged and construction continues.
                    AgilentLicenseProvider.LicenseRemovedEvent += OnLicenseRemoved;
                    AgilentLicenseProvider.LicenseInstalledEvent += OnLicenseInstalled;
                    AgilentLicenseProvider.LicenseExpiredEvent += OnLicenseExpired;
                    AgilentLicenseProvider.TimeRollbackEvent += OnTimeRollbackDetected;
                }
                catch (Exception ex2)
                {
                    MessageLogger.Instance.PublishException("Failed to subscribe to AgilentLicenseProvider events", ex2);
                }

                // After we successfully call ALP's init, we need to confirm the HostID
                // that it generated matches the HostID found in our persistent storage.
                // We have to keep checking until the mismatch is resolved, because the
                // HostID could again change if the MAC address changes.

                try
                {
                    // Only the maintenance copy of the host id is rewritten, and only when it
                    // differs from the one ALP computed. Nothing happens when Init failed or the
                    // configuration is not loaded.
                    if (m_alpInitialized && xSAConfiguration.IsLoaded)
                    {
                        IxSAConfigMaintenance xmaint = xSAConfiguration.MaintenanceInstance;
                        if (xmaint != null)
                        {
                            string alpHostId = AgilentLicenseProvider.HostId;
                            if (xmaint.HostId != alpHostId)
                                xmaint.HostId = alpHostId;
                        }
                    }
                }
                catch (Exception hIdEx)
                {
                    MessageLogger.Instance.PublishException(
                        "Failed to validate HostID after AgilentLicenseProvider.Init()", hIdEx);
                }
            }
            else
            {
                string warning = "SecureStorage has not been initialized, defaulting to no licenses available";
                MessageLogger.Instance.PublishData(warning, EventLogEntryType.Warning);
                Trace.WriteLine(
                    "SecureStorage has not been initialized, defaulting to no licenses available",
                    LicenseHandler.m_debug.DisplayName);
            }

            initAlpTimer.Stop();

            DiagTimer t1 = DiagTimer.ConditionallyCreateTimer("Load License Descriptions",
                                                                startLevel: TraceLevel.Verbose, isBoot: true);
            // The descriptions loader reports problems through ReportException, which publishes
            // only Error-severity reports. GetDescription returns null once Dispose clears this.
            m_licenseDictionary = new LicenseDescriptions(m_debug, ReportException);
            if (t1 != null) t1.Stop();

            GetIACHandle();

            // The model number is also stored in the static PhysicalLicenseFactoryBase.ModelNumber
            // for factory-created licenses. Models that need no validation start out validated;
            // others stay unvalidated until ValidateModelNumber succeeds during a factory load.
            m_modelNumber = Agilent.SA.SystemApplication.SystemInfo.ModelNumber;
            PhysicalLicenseFactoryBase.ModelNumber = m_modelNumber;
            m_modelNumberValidated = !ModelRequiresValidation();

            // Runs last because the caches it builds need the model number, the ALP connection
            // state and the key arrays initialized with the fields.
            CreateInstalledLicensesCache();
        }

        /// <summary>
        /// True only when the configuration is loaded and reports initialized controller secure
        /// storage. The constructor and Dispose both guard every ALP call with it.
        /// </summary>
        private static bool IsControllerSecureStorageInitialized
        {
            get
            {
                return xSAConfiguration.IsLoaded &&
                        xSAConfiguration.Instance.IsControllerSecureStorageInitialized;
            }
        }

        private bool ModelRequiresValidation()
        {
            return ProductNames.ModelRequiresValidation(m_modelNumber);
        }

        /// <summary>
        /// Returns true to keep retrying and false once more than timeout milliseconds have passed
        /// since startTime. Example: at 4.2 minutes it publishes a warning containing "after 4.2
        /// minutes", "Will wait and try again." and the formatted exception, then returns true.
        /// Past 10 minutes it publishes the exception itself and returns false.
        /// </summary>
        private static bool RetryOnAlpInitError(DateTime startTime, Exception ex, double timeout)
        {
            TimeSpan elappsedTime = DateTime.Now - startTime;

            string errMsg = string.Format("LicenseHandler failed to connect to Agilent License Service after {0} minutes.",
                elappsedTime.TotalMinutes.ToString("0.0"));

            // A strict comparison, so an elapsed time of exactly the timeout still retries once
            // more.
            if (elappsedTime.TotalMilliseconds > timeout)
            {
                // done after timeout minutes if unable to connect
                MessageLogger.Instance.PublishException(errMsg, ex);

                return false;
            }
            else
            {
                StringBuilder retryMsg = new StringBuilder();
                retryMsg.AppendLine(errMsg);
                retryMsg.AppendLine("Will wait and try again.");
                retryMsg.AppendLine();
                retryMsg.Append(MessageLogger.ExceptionToFormattedString(ex));

                MessageLogger.Instance.Publish(retryMsg.ToString(), EventLogEntryType.Warning);

                return true;
            }
        }

        /// <summary>
        /// When no container is registered the field stays null. The backdoor activation methods
        /// call this again before using m_iac.
        /// </summary>
        private void GetIACHandle()
        {
            m_iac = InstrumentServiceProvider.GetService<IApplicationContainer>();
        }

        /// <summary>
        /// Repeated calls do nothing because of m_disposed. Teardown runs in this order: release
        /// providers and caches, dispose the action queue, unsubscribe from ALP, wait up to five
        /// seconds for event activity, then Finish. Setting m_disposed first also stops
        /// ProcessDelayedAlpEvents and the queued reevaluation callbacks from doing further work.
        /// </summary>
        public void Dispose()
        {
            if (m_disposed)
                return;
            else
                m_disposed = true;

            // Called before any cache is released.
            Agilent.SA.LogicalLicenses.HwLogicalLicenseWithTermination.SetExiting();

            _physicalLicenseProviders.Clear();
            // The installed-license cache is only told that ALP is going away; the bundle and
            // service caches are disposed.
            if (m_installedLicensesCache != null) m_installedLicensesCache.SetAlpDisposed();
            if (m_bundleAuthorizedLicenseCache != null) m_bundleAuthorizedLicenseCache.Dispose();
            if (m_serviceEnabledLicenseCache != null) m_serviceEnabledLicenseCache.Dispose();

            if (m_allModularSALicenseCaches != null)
            {
                // GetAllModularSALicenseCaches puts the current configuration's manager into this
                // list as well. It is skipped here and disposed exactly once below.
                foreach (ModularSAModuleLicenseManager mgr in m_allModularSALicenseCaches)
                {
                    if (!ReferenceEquals(mgr, m_modularSaLicenseCache) && mgr != null)
                        mgr.Dispose();
                }
                m_allModularSALicenseCaches = null;
            }

            if (m_modularSaLicenseCache != null) m_modularSaLicenseCache.Dispose();

            _licenseActionQueue.Dispose();

            if (IsControllerSecureStorageInitialized)
            {
                try
                {
                    AgilentLicenseProvider.LicenseRemovedEvent -= OnLicenseRemoved;
                    AgilentLicenseProvider.LicenseInstalledEvent -= OnLicenseInstalled;
                    AgilentLicenseProvider.LicenseExpiredEvent -= OnLicenseExpired;
                    AgilentLicenseProvider.TimeRollbackEvent -= OnTimeRollbackDetected;
                }
                catch (Exception ex)
                {
                    MessageLogger.Instance.PublishException("Failed to unsubscribe from AgilentLicenseProvider events", ex);
                }

                if (AlpEventInProcess)
                {
                    // We have to wait for ALP events to complete before terminating
                    // ALP, because it might be trying to send us events while we do
                    // our termination.

                    // We give the delayed ALP events a max time to complete before abandoning them
                    WaitForAlpEventComplete(5.0);
                }

                try
                {
                    AgilentLicenseProvider.Finish();
                }
                catch (Exception ex)
                {
                    MessageLogger.Instance.PublishException("Caught exception in AgilentLicenseProvider.Finish()", ex);
                }
            }

            // These references are dropped only after ALP has finished. The physical table keeps
            // its entries and only unregisters its state lock.
            _modelPhysicalLicenseFactory = null;
            m_licenseDictionary = null;
            m_uninstalledPhysicalLicenses = null;
            _physicalFeatures.UnregisterStateLock();
        }

        /// <summary>
        /// Set by the first factory loaded through LoadPhysicalLicensesViaFactory that implements
        /// IModelPhysicalLicenseFactory; later model factories are ignored. While it is null,
        /// PassesModelFilter accepts every feature and ValidateModelNumber has no validating
        /// licenses to check.
        /// </summary>
        private IModelPhysicalLicenseFactory _modelPhysicalLicenseFactory = null;

        /// <summary>
        /// Table of live physical license objects keyed by PhysicalLicenseKey. Its StateLock
        /// serializes the bulk state update in SetPhysicalLicenses against the snapshot read in
        /// GetInstalledCustomerLicenseInfo.
        /// </summary>
        private PhysicalLicenseTable _physicalFeatures = new PhysicalLicenseTable();

        /// <summary>
        /// Holds at most one bundle, whose Feature equals the model number. Its state follows
        /// ModelNumberIsValid rather than any installed license.
        /// </summary>
        private IPhysicalLicense m_modelBasedBundle = null;

        /// <summary>
        /// Keyed by feature name, with at most one logical license per feature; reloading a feature
        /// disposes and replaces the earlier object. Guarded by _logicalLicenseState.
        /// </summary>
        private SortedDictionary<string, ILogicalLicense> _logicalFeatures = new SortedDictionary<string, ILogicalLicense>();
        private object _logicalLicenseState = new object();

        /// <summary>
        /// Set in the constructor and raised by ValidateModelNumber during factory loads. Nothing
        /// in this class sets it back to false.
        /// </summary>
        private bool m_modelNumberValidated = false;

        /// <summary>
        /// Diagnostic enables recorded by InstallDiagLicenseFile and dropped by
        /// RemoveDiagLicenseFile or HandleDiagLicenseFile. GetDiagLicenseFeatureList appends their
        /// features.
        /// </summary>
        private Dictionary<PhysicalLicenseKey, ServiceEnabledLicenseInfo> m_diagLicenses = new Dictionary<PhysicalLicenseKey, ServiceEnabledLicenseInfo>();
        private System.Security.Cryptography.TripleDESCryptoServiceProvider m_des = new System.Security.Cryptography.TripleDESCryptoServiceProvider();
        /// <summary>
        /// Creation info for definitions that nothing licenses yet. It is sorted by key so
        /// FindPhysicalLicenseInUninstalledList can binary-search it, and entries move to
        /// _physicalFeatures when a license appears. Access is synchronized by locking the list
        /// itself.
        /// </summary>
        private SortedList<PhysicalLicenseKey, IPhysicalLicenseCreationInfo> m_uninstalledPhysicalLicenses
            = new SortedList<PhysicalLicenseKey, IPhysicalLicenseCreationInfo>();

        /// <summary>
        /// Drawn once per process and shared by all instances. It mangles the two key constants
        /// below and is passed with them to ServiceEnabledLicenseCache.
        /// </summary>
        private static readonly int m_keyMask = KeyMangler.GenericRandomSequence.Next();

        /// <summary>
        /// Built lazily by GetAllModularSALicenseCaches with one manager per enabled configuration,
        /// and cleared by Dispose.
        /// </summary>
        private List<ModularSAModuleLicenseManager> m_allModularSALicenseCaches = null;

        /// <summary>
        /// Created on the first call to AddPhysicsReportedOptions, which also registers it as a
        /// provider.
        /// </summary>
        private PhysicsLicenseCache _physicsLicenseCache = null;

        /// <summary>
        /// One provider per LicenseSourceEnum, and the first registration for a source wins.
        /// DoSetPhysicalLicenses uses this map to turn a row's LicenseSource back into its
        /// provider.
        /// </summary>
        private SortedDictionary<LicenseSourceEnum, IPhysicalLicenseProvider> _physicalLicenseProviders
            = new SortedDictionary<LicenseSourceEnum, IPhysicalLicenseProvider>();

        /// <summary>
        /// Together these make the hardware factory load happen at most once, under
        /// m_hwPhysicalLicenseLock. The first records that it ran and the second what it returned.
        /// The first is set only after both app settings are found, so a missing setting leaves
        /// later callers free to try again.
        /// </summary>
        private bool m_hwPhysicalLicenseFactoryInvoked = false;
        private bool m_usedHwPhysicalLicenseFactory = false;
        private object m_hwPhysicalLicenseLock = new object();

        /// <summary>
        /// Number of ALP event handlers currently inside their bodies. It is changed with
        /// Interlocked so handler threads and AlpEventInProcess see a consistent count.
        /// </summary>
        private long m_alpEventsInProcess = 0L;
        /// <summary>
        /// Reevaluations queued here run after the ALP callback returns. The event handlers and the
        /// storage coordinator's AddActionToQueue feed it.
        /// </summary>
        private QueuedLicenseActionManager _licenseActionQueue = new QueuedLicenseActionManager();

        public static TraceSwitch DebugSwitch { get { return m_debug; } }

        /// <summary>
        /// ALP events that arrived before startup completed, kept in arrival order. Adds and
        /// removals lock the list, and ProcessDelayedAlpEvents drains it.
        /// </summary>
        private List<DelayedAlpEventEntry> m_delayedAlpEvents = new List<DelayedAlpEventEntry>();

        // These two are "encrypted" so that people looking at this
        // will have a little more difficulty figuring out what this
        // really does.

        int[] m_keyHI = KeyMangler.MangleIntegers(MangledKeyConstants.Key1_HI, m_keyMask);
        /// <summary>
        /// Field initializers run before the constructor body, so both arrays exist when
        /// CreateInstalledLicensesCache hands them to ServiceEnabledLicenseCache.
        /// </summary>
        byte[] m_keyBF = KeyMangler.MangleBytes(MangledKeyConstants.Key1_BF, m_keyMask);

        //
        // Public Methods
        //

        #region Public Methods

        private event EventHandler TimeRollbackedEvent;

        #region License File Basics

        /// <summary>
        /// Turns "FEATURE[,|:VERSION]" into a key. The feature is trimmed and upper-cased; a
        /// missing or "*" version becomes the latest known version, and an empty result falls back
        /// to DefaultLicenseVersion. Example: "abc:*" with ABC 1.000 and 2.000 defined gives
        /// ABC:2.000, and "abc" with nothing known gives ABC:1.000. With checkUninstalled, matching
        /// uninstalled definitions are promoted so the key refers to a live license.
        /// </summary>
        private PhysicalLicenseKey ParseOption(string option, bool checkUninstalled)
        {
            PhysicalLicenseKey key = null;
            // With RemoveEmptyEntries, an input made only of delimiters gives no parts, and
            // featName keeps the raw input without trimming or upper-casing.
            string[] parts = option.Split(ParseOptionDelimiters, StringSplitOptions.RemoveEmptyEntries);
            string featName = option;
            string verStr = string.Empty;
            if (0 != parts.Length)
            {
                featName = parts[0].Trim().ToUpper(); // ToUpper() - all feature names are upper case
            }
            if (1 < parts.Length)
            {
                verStr = parts[1].Trim().ToUpper();
                // An explicit "*" looks for the latest version among existing physical and
                // installed licenses. Unlike an omitted version, it does not first promote
                // wildcard uninstalled definitions.
                if ("*" == verStr)
                {
                    verStr = GetPhysicalLatestVersion(featName);
                }
            }
            else
            {
                if (checkUninstalled)
                {
                    // This feature is not already in the list, so check if it is in the uninstalled list
                    CheckForUninstalledValidLicense(new PhysicalLicenseKey(featName, "*"));
                }

                // No version specified, so get latest
                verStr = GetPhysicalLatestVersion(featName);
            }
            if (string.IsNullOrWhiteSpace(verStr))
            {
                verStr = DefaultLicenseVersion;
            }

            key = new PhysicalLicenseKey(featName, verStr);

            // The concrete key is checked again so that a definition for that exact version is
            // promoted too.
            if (checkUninstalled)
                CheckForUninstalledValidLicense(key);

            return key;
        }

        private string[] GetPhysicalLicenseFileList(string names)
        {
            return names.Split(';');
        }

        // best find the latest licensed version...but
        // if driver is absent and not-yet-found firmware is available...
        // try to extend license by returning version that firmware needs:
        // check for last version available for firmware if not
        // found among vendor licenses.
        private string GetPhysicalLatestVersion(string feature)
        {
            // Versions are compared as invariant-culture numbers, but the original text is
            // returned. For example, "1.10" parses as 1.1 and loses to "1.9". Version text that is
            // not numeric makes Double.Parse throw to the caller.
            string latest = "";
            double latestVersion = Double.MinValue;

            PhysicalLicenseKey[] currentPeysicalLicenses = GetPhysicalLicenseList();

            for (int i = 0; i < currentPeysicalLicenses.Length; i++)
            {
                if (currentPeysicalLicenses[i].Feature.Trim().ToUpper().Equals(feature.Trim().ToUpper()))
                {
                    // Feature names are compared after trimming and upper-casing on both sides, so
                    // case and surrounding spaces do not matter.
                    double version = Double.Parse(currentPeysicalLicenses[i].VersionText, System.Globalization.CultureInfo.InvariantCulture);
                    if (version > latestVersion)
                    {
                        latestVersion = version;
                        latest = currentPeysicalLicenses[i].VersionText;
                    }
                }
            }
            // An empty result means no physical license object exists for the feature, so valid
            // ALP installations are consulted instead.
            if (string.IsNullOrWhiteSpace(latest))
            {
                // Look for installed but as yet unconfigured options
                // where we indicate that the plugin can recognize...
                latest = GetMissedPhysicalLicenseLatestVersion(feature);
            }
            return latest;
        }

        // check installed licenses for version of feature not found
        // on initialization due to no (e.g.) GPIB driver present
        private string GetMissedPhysicalLicenseLatestVersion(string featureIn)
        {
            // Only installed ALP licenses that report IsValid count, and a null array from the
            // cache gives "". The numeric comparison is the same as in GetPhysicalLatestVersion,
            // and the untrimmed Version text is returned.
            InstalledLicense[] installedLicense = m_installedLicensesCache.GetInstalledLicenses();
            if (null == installedLicense)
            {
                return "";
            }
            string result = "";
            Double latestVersion = Double.MinValue;
            for (int i = 0; i < installedLicense.Length; i++)
            {
                if (installedLicense[i].Feature.Trim().ToUpper().Equals(featureIn.Trim().ToUpper()) && installedLicense[i].IsValid)
                {
                    double version = Double.Parse(installedLicense[i].Version.Trim(), System.Globalization.CultureInfo.InvariantCulture);
                    if (version > latestVersion)
                    {
                        latestVersion = version;
                        result = installedLicense[i].Version;
                    }
                }
            }
            return result;
        }

        #endregion License File Basics

        #region Initialization Methods

        /// <summary>
        /// Creates and registers the provider caches in a fixed order. The bundle and service
        /// caches share one InstalledLicenseStorageCoordinator so they can query and update this
        /// handler. The modular manager comes last because its host-id model and serial may come
        /// from the current process configuration.
        /// </summary>
        private void CreateInstalledLicensesCache()
        {
            DiagTimer t1 = DiagTimer.ConditionallyCreateTimer("Create controller license cache",
                                startLevel: TraceLevel.Info, isBoot: true);

            m_installedLicensesCache = new InstalledLicensesCache(m_alpInitialized);
            AddPhysicalLicenseProvider(m_installedLicensesCache);

            InstalledLicenseStorageCoordinator coord = new InstalledLicenseStorageCoordinator(this);

            m_bundleAuthorizedLicenseCache = new BundleAuthorizedLicenseCache(coord);
            AddPhysicalLicenseProvider(m_bundleAuthorizedLicenseCache);

            // The service cache is the only one given the mangled key material and mask.
            m_serviceEnabledLicenseCache = new ServiceEnabledLicenseCache(coord, m_keyHI, m_keyBF, m_keyMask);
            AddPhysicalLicenseProvider(m_serviceEnabledLicenseCache);

            if (t1 != null) t1.Stop();

            // Finally, we look at the modular sa database
            t1 = DiagTimer.ConditionallyCreateTimer("Create modular license cache",
                                startLevel: TraceLevel.Verbose, isBoot: true);

            ModularSAReporting.Setup(MessageLogger.Instance.PublishException, m_debug);

            string modelNum = m_modelNumber;
            string serialNum = string.Empty;
            IxSAProcessConfiguration cfg = null;

            // A current process configuration named "N/A" means none is in effect. The model then
            // stays m_modelNumber, the serial stays empty, and no secure-storage flag is recorded.
            if (xSAConfiguration.IsLoaded &&
                xSAConfiguration.Instance.CurrentProcessConfigName != "N/A")
            {
                cfg = xSAConfiguration.MaintenanceInstance.GetMaintenanceInterface(
                            xSAConfiguration.Instance.CurrentProcessConfig);

                if (cfg != null)
                {
                    // Each host-id value falls back on its own: an empty HostIdModel uses the
                    // system model number, and an empty HostIdSerialNumber uses the
                    // configuration's serial number.
                    modelNum = cfg.HostIdModel;
                    if (string.IsNullOrEmpty(modelNum)) modelNum = m_modelNumber;

                    serialNum = cfg.HostIdSerialNumber;
                    if (string.IsNullOrEmpty(serialNum)) serialNum = xSAConfiguration.Instance.SerialNumber;
                }
            }

            m_modularSaLicenseCache = new ModularSAModuleLicenseManager(modelNum, serialNum, new ModuleLicenseValidatorProxy(this));
            AddPhysicalLicenseProvider(m_modularSaLicenseCache);

            // The module secure-storage result is copied into the configuration only when that
            // configuration has host id enabled.
            if (cfg != null)
            {
                if (cfg.HostIdEnabled)
                {
                    IProcessConfigMaintenance xmaint = xSAConfiguration.MaintenanceInstance.GetMaintenanceInterface(cfg);
                    xmaint.IsModuleSecureStorageInitialized = m_modularSaLicenseCache.ModuleInitialized;
                }
            }

            if (t1 != null) t1.Stop();
        }

        /// <summary>
        /// The first provider registered for a ProviderSource is kept. A later provider with the
        /// same source is ignored without any message.
        /// </summary>
        private void AddPhysicalLicenseProvider(IPhysicalLicenseSource provider)
        {
            if (!_physicalLicenseProviders.ContainsKey(provider.ProviderSource))
            {
                _physicalLicenseProviders.Add(provider.ProviderSource, provider);
            }
        }

        #region Physical

        /// <summary>
        /// A failure for one assembly name is logged and the loop moves on, so one bad name does
        /// not block the others.
        /// </summary>
        private void LoadAndCreatePhysicalLicenses(string[] nameList)
        {
            for (int i = 0; i < nameList.Length; i++)
            {
                string filename = nameList[i];
                try
                {
                    LoadAndCreatePhysicalLicenses(filename);
                }
                catch (Exception ex)
                {
                    MessageLogger.Instance.PublishException("Failed to load the Assembly of " + filename, ex);
                }
            }
        }

        /// <summary>
        /// Reflection path over every type in the assembly. A type whose LicensedFeatureAttribute
        /// key is not validly installed is parked as uninstalled. Only installed, concrete
        /// IPhysicalLicense types that pass the model filter are instantiated. Types without the
        /// attribute get null creation info: IsLicenseInstalled returns false and
        /// AddToUninstalledPhysicalLicenses drops the null, so they are skipped.
        /// </summary>
        private void LoadAndCreatePhysicalLicenses(string filename)
        {
            Assembly myAssembly = Assembly.Load(filename);
            string pubKeyToken = GetPublicKeyToken(myAssembly.FullName);
            Type[] assemblyTypes = myAssembly.GetTypes();
            foreach (Type type in assemblyTypes)
            {
                IPhysicalLicenseCreationInfo createInfo = MakePhysicalLicenseCreateInfo(type);
                bool installed = IsLicenseInstalled(createInfo, true);
                if (!installed)
                {
                    AddToUninstalledPhysicalLicenses(createInfo);
                    continue;
                }

                Type licenseInterface = type.GetInterface(typeof(IPhysicalLicense).ToString());
                if (licenseInterface == null)
                {
                    continue;
                }
                if (type.IsAbstract)
                {
                    continue;
                }

                string typename = type.ToString();
                // Uses the type's parameterless constructor, and a null result is skipped.
                IPhysicalLicense physicalLicense = (IPhysicalLicense)myAssembly.CreateInstance(typename);
                if (null == physicalLicense)
                {
                    continue;
                }

                if (!PassesModelFilter(physicalLicense.Feature))
                {
                    continue;
                }

                // replaceExisting is true, so a reflection-loaded license overwrites any license
                // already stored under the same key. The factory path keeps the existing one
                // instead.
                AddPhysicalLicense(physicalLicense, pubKeyToken, true);
            }
        }

        /// <summary>
        /// The assembly's public key token is stamped first; the secure subscribe methods compare
        /// against it. The return value is the object actually held, which for a model-based bundle
        /// may be an earlier one.
        /// </summary>
        private IPhysicalLicense AddPhysicalLicense(IPhysicalLicense feature, string publicKeyToken, bool replaceExisting)
        {
            feature.PublicKeyToken = publicKeyToken;
            if (feature.IsModelBasedBundle)
            {
                return AddModelBasedBundle(feature, replaceExisting);
            }
            else
            {
                // Will replace any pre-existing with this one
                _physicalFeatures.Add(feature, replaceExisting);
                return feature;
            }
        }

        /// <summary>
        /// A non-bundle, or a bundle whose Feature is not the model number, is returned unchanged
        /// without being stored. The bundle state is recomputed only after a bundle has been stored
        /// or replaced.
        /// </summary>
        private IPhysicalLicense AddModelBasedBundle(IPhysicalLicense feature, bool replaceExisting)
        {
            if (!feature.IsModelBasedBundle)
                return feature;

            // Example: with model "MDL", a bundle whose Feature is "OTHER" is only traced as a
            // warning and never becomes m_modelBasedBundle.
            if (feature.Feature != m_modelNumber)
            {
                // Model based bundle must match model number
                Trace.WriteLineIf(
                    m_debug.TraceWarning,
                    string.Format(
                        "ModelBasedBundle.Feature '{0}' does not match Model Number '{1}'. Ignoring this bundle.",
                        feature.Feature,
                        m_modelNumber),
                    m_debug.DisplayName);
                return feature;
            }

            if (m_modelBasedBundle != null)
            {
                // already exists
                if (replaceExisting)
                {
                    m_modelBasedBundle = feature;
                    Trace.WriteLineIf(
                        m_debug.TraceInfo,
                        "Replaced ModelBasedBundle: " + m_modelBasedBundle,
                        m_debug.DisplayName);
                }
                else
                {
                    Trace.WriteLineIf(
                        m_debug.TraceInfo,
                        "Keeping pre-existing ModelBasedBundle: " + m_modelBasedBundle,
                        m_debug.DisplayName);

                    feature = m_modelBasedBundle; // return the existing one
                    return feature;
                }
            }
            else
            {
                // not already there, here to stay
                m_modelBasedBundle = feature;
                Trace.WriteLineIf(m_debug.TraceInfo, "Added ModelBasedBundle: " + m_modelNumber, m_debug.DisplayName);
            }

            SetModelBasedBundleState();
            return feature;
        }

        /// <summary>
        /// Reads "&lt;model&gt;.PhysicalLicenseAssembly" and "&lt;model&gt;.PhysicalLicenseFactory"
        /// from the app settings and returns false if either is missing. Model validation is
        /// requested only while the model is still unvalidated. Later calls return the stored
        /// result without loading again.
        /// </summary>
        private bool LoadHwPhysicalLicensesViaFactory()
        {
            lock (m_hwPhysicalLicenseLock)
            {
                if (m_hwPhysicalLicenseFactoryInvoked)
                    return m_usedHwPhysicalLicenseFactory;

                string assemblyName = xSAConfiguration.Instance.Settings.AppSettings[m_modelNumber + ".PhysicalLicenseAssembly"];
                if (null == assemblyName)
                    return false;

                string factoryType = xSAConfiguration.Instance.Settings.AppSettings[m_modelNumber + ".PhysicalLicenseFactory"];
                if (null == factoryType)
                    return false;

                m_hwPhysicalLicenseFactoryInvoked = true;
                m_usedHwPhysicalLicenseFactory = LoadPhysicalLicensesViaFactory(assemblyName, factoryType, !m_modelNumberValidated);
                return m_usedHwPhysicalLicenseFactory;
            }
        }

        /// <summary>
        /// The assembly is looked for first at appPath\Licenses\&lt;name&gt;.dll, else at
        /// AppRoot\Licenses\&lt;name&gt;\&lt;name&gt;.dll through IPathManager, else loaded by
        /// name. Each failure is traced, published and returns false. True means the factory ran,
        /// even if it produced no licenses.
        /// </summary>
        private bool LoadPhysicalLicensesViaFactory(string assemblyName, string factoryTypeName,
                                                        bool validateModel = false, string appPath = null)
        {
            Assembly myAssembly = null;
            //
            // Load the factory assembly.
            //
            try
            {
                string asmName = new AssemblyName(assemblyName).Name;
                if (appPath != null)
                {
                    myAssembly = Assembly.LoadFrom(appPath + string.Format("\\Licenses\\{0}.dll", asmName));
                }
                else
                {
                    IPathManager pm = InstrumentServiceProvider.GetService<IPathManager>();
                    if (pm != null)
                    {
                        myAssembly = Assembly.LoadFrom(pm.AppRoot + string.Format(@"\Licenses\{0}\{0}.dll", asmName));
                    }
                    else
                    {
                        myAssembly = Assembly.Load(assemblyName);
                    }
                }
            }
            catch (Exception ex)
            {
                string txt = string.Format("Failed to load the Assembly '{0}'", assemblyName);
                Trace.WriteLine(string.Format("{0}\n     Exception: {1}", txt, ex.Message), "LicenseHandler");
                MessageLogger.Instance.PublishException(txt, ex);
                return false;
            }
            if (null == myAssembly)
                return false;

            string pubKeyToken = GetPublicKeyToken(myAssembly.FullName);

            //
            // Get the factory type.
            //
            Type myFactoryType = null;

            try
            {
                myFactoryType = myAssembly.GetType(factoryTypeName);
            }
            catch (Exception ex)
            {
                string txt = string.Format("Failed to find the FactoryType '{0}'", factoryTypeName);
                Trace.WriteLine(string.Format("{0}\n     Exception: {1}", txt, ex.Message), "LicenseHandler");
                MessageLogger.Instance.PublishException(txt, ex);
                return false;
            }

            if (null == myFactoryType)
                return false;

            Type typeInterface = myFactoryType.GetInterface(typeof(IPhysicalLicenseFactory).ToString());
            if (null == typeInterface)
            {
                string msg = string.Format("FactoryType '{0}' does not implement IPhysicalLicenseFactory", factoryTypeName);
                Trace.WriteLine(msg, "LicenseHandler");
                MessageLogger.Instance.PublishData(msg, EventLogEntryType.Warning);
                return false;
            }

            //
            // Create an instance of the factory type.
            //
            IPhysicalLicenseFactory factory = null;

            try
            {
                factory = (IPhysicalLicenseFactory)myAssembly.CreateInstance(myFactoryType.FullName);
            }
            catch (Exception ex)
            {
                string txt = string.Format("Failed to create the FactoryType '{0}'", factoryTypeName);
                Trace.WriteLine(string.Format("{0}\n     Exception: {1}", txt, ex.Message), "LicenseHandler");
                MessageLogger.Instance.PublishException(txt, ex);
                return false;
            }

            // Captured before validation and license creation, so ValidateModelNumber and every
            // PassesModelFilter call below already use this factory.
            if ((_modelPhysicalLicenseFactory == null) && (factory is IModelPhysicalLicenseFactory))
            {
                IModelPhysicalLicenseFactory modelFactory = factory as IModelPhysicalLicenseFactory;
                if (modelFactory != null)
                {
                    _modelPhysicalLicenseFactory = modelFactory;
                    InstrumentServiceProvider.AddService(modelFactory);
                }
            }

            // Validation runs only when the caller asks and the model is not yet validated.
            if (validateModel)
                if (!m_modelNumberValidated)
                    m_modelNumberValidated = ValidateModelNumber();

            if (m_debug.TraceInfo)
            {
                Trace.WriteLine(
                    string.Format("Loading PhysicalLicenses via Factory {0} in {1}",
                                myFactoryType.Name, myAssembly.GetName()), LicenseHandler.m_debug.DisplayName);
            }

            // For each definition: it is skipped if filtered out. Bundles are always created,
            // other definitions only when installed (the ALP check here does not validate), and
            // the rest are parked as uninstalled. A "*" version expands to one license per version
            // found across all four caches.
            foreach (IPhysicalLicenseCreationInfo createInfo in factory.LicenseList)
            {
                if (!PassesModelFilter(createInfo.Feature))
                {
                    continue;
                }

                if (createInfo.IsLicenseBundle || IsLicenseInstalled(createInfo, false))
                {
                    //
                    // Create the customer-interface-object.
                    //
                    IEnumerable<string> versions;
                    // A wildcard definition with no installed versions yields an empty list, so
                    // nothing is created for it and it is not parked either.
                    if (createInfo.Version != "*")
                        versions = new List<string> { createInfo.Version };
                    else
                        versions = GetInstalledLicenseVersions(createInfo.Feature);

                    foreach (string ver in versions)
                    {
                        IPhysicalLicense physicalLicense = factory.CreatePhysicalLicense(
                                                                this, createInfo, _modelPhysicalLicenseFactory, FwVersion, ver);
                        if (null != physicalLicense)
                        {
                            // replaceExisting is false, so a license already defined for the key
                            // is kept, and the stored object is the one used below.
                            physicalLicense = AddPhysicalLicense(physicalLicense, pubKeyToken, false);
                            // Bundle authorizations are applied only for a bundle that is itself
                            // licensed, or for a model bundle matching a validated model.
                            if (createInfo.IsLicenseBundle && IsValidBundleFeature(physicalLicense))
                            {
                                m_bundleAuthorizedLicenseCache.HandleBundleAuthorizations(physicalLicense);
                            }
                        }
                    }
                }
                else
                {
                    AddToUninstalledPhysicalLicenses(createInfo);
                }
            }

            // Success !!! at last
            return true;
        }

        /// <summary>
        /// A model-based bundle counts only when the model is validated and its Feature equals the
        /// model number. Anything else must be installed through one of the caches.
        /// </summary>
        private bool IsValidBundleFeature(IPhysicalLicense feature)
        {
            if (feature.IsModelBasedBundle && m_modelNumberValidated)
            {
                return feature.Feature == m_modelNumber;
            }
            else
                return IsLicenseInstalled(feature);
        }

        /// <summary>
        /// Until a model factory is captured, every feature passes.
        /// </summary>
        private bool PassesModelFilter(string feature)
        {
            if (_modelPhysicalLicenseFactory == null)
                return true;

            return _modelPhysicalLicenseFactory.PassesLicenseFilter(FwVersion, feature, false);
        }

        /// <summary>
        /// Succeeds on the first of three checks: the model needs no validation, the current
        /// modular manager confirms the model, or any of the factory's ValidatingLicenses is
        /// validly installed in ALP. Otherwise it traces and publishes a warning naming the factory
        /// type, or "&lt;null factory&gt;", and returns false.
        /// </summary>
        private bool ValidateModelNumber()
        {
            if (!ModelRequiresValidation())
            {
                return true;
            }
            else if (m_modularSaLicenseCache != null &&
                m_modularSaLicenseCache.ValidateModelNumber(m_modelNumber))
            {
                return true;
            }

            if (_modelPhysicalLicenseFactory != null)
            {
                // Each name becomes a key through the PhysicalLicenseKey(string, bool) constructor
                // and is checked with validation against ALP only.
                String[] validatingLics = _modelPhysicalLicenseFactory.ValidatingLicenses;

                foreach (String lic in validatingLics)
                {
                    if (m_installedLicensesCache.IsLicensed(new PhysicalLicenseKey(lic, false), true))
                        return true;
                }
            }

            string txt =
                string.Format(
                    "Failed to validate model number '{0}' through {1} license cross-checks",
                    m_modelNumber,
                    _modelPhysicalLicenseFactory == null ? "<null factory>" : _modelPhysicalLicenseFactory.GetType().Name);

            Trace.WriteLine(txt, m_debug.DisplayName);
            MessageLogger.Instance.PublishData(txt, EventLogEntryType.Warning);

            return false;
        }

        /// <summary>
        /// Null input is ignored. A new key is inserted. A duplicate key is not inserted: the
        /// stored entry's MergeDefinition receives the new info, and a true result is traced as an
        /// update.
        /// </summary>
        private void AddToUninstalledPhysicalLicenses(IPhysicalLicenseCreationInfo createInfo)
        {
            if (createInfo == null) return;

            PhysicalLicenseKey key = createInfo.Key;

            bool added = false;
            lock (m_uninstalledPhysicalLicenses)
            {
                if (!m_uninstalledPhysicalLicenses.ContainsKey(key))
                {
                    m_uninstalledPhysicalLicenses.Add(key, createInfo);
                    added = true;
                }
                else if (m_uninstalledPhysicalLicenses[key].MergeDefinition(createInfo))
                {
                    if (m_debug.TraceInfo)
                    {
                        Trace.WriteLine(
                           string.Format(
                           "AddToUninstalledPhysicalLicenses() updated {0}",
                           createInfo.StateSummary),
                           LicenseHandler.m_debug.DisplayName);
                    }
                }
            }

            if (m_debug.TraceVerbose)
            {
                if (added)
                {
                    Trace.WriteLine(
                        string.Format(
                        "AddToUninstalledPhysicalLicenses() added {0}",
                        createInfo.StateSummary),
                        LicenseHandler.m_debug.DisplayName);
                }
                else
                {
                    Trace.WriteLine(
                        string.Format(
                        "AddToUninstalledPhysicalLicenses() {0} already in list, did not add duplicate '{1}'",
                        key,
                        createInfo.StateSummary),
                        LicenseHandler.m_debug.DisplayName);
                }
            }
        }

        /// <summary>
        /// Returns an index into m_uninstalledPhysicalLicenses, or a negative value. An exact key
        /// match comes first; otherwise a binary search over a copy of the keys gives the
        /// complement of the insertion point. A wildcard key then scans forward while entries share
        /// its feature and returns the last one seen. A specific key may match a wildcard
        /// definition of the same feature that sits before the insertion point.
        /// </summary>
        private int FindPhysicalLicenseInUninstalledList(PhysicalLicenseKey key)
        {
            int ffIndex = -1;

            lock (m_uninstalledPhysicalLicenses)
            {
                if (m_uninstalledPhysicalLicenses.ContainsKey(key))
                {
                    ffIndex = m_uninstalledPhysicalLicenses.IndexOfKey(key);
                }
                else
                {
                    List<PhysicalLicenseKey> uninstKeys =
                        new List<PhysicalLicenseKey>(m_uninstalledPhysicalLicenses.Keys);

                    // List.BinarySearch returns the bitwise complement of the next larger
                    // element's index when the key is absent. For example, -3 means insertion
                    // point 2, since ~(-3) = 2.
                    ffIndex = uninstKeys.BinarySearch(key);
                }

                if (ffIndex < 0)
                {
                    // not found at index, but may be at a next greater index
                    int nix = ~ffIndex;
                    // The scan keeps moving ffIndex forward, so of several same-feature entries
                    // after the insertion point the one with the greatest key is returned.
                    if (key.MatchAnyVersion)
                    {
                        // Find highest matching feature
                        while (nix < m_uninstalledPhysicalLicenses.Count &&
                            m_uninstalledPhysicalLicenses[m_uninstalledPhysicalLicenses.Keys[nix]].Feature.Equals(key.Feature))
                        {
                            ffIndex = nix;
                            nix++;
                        }
                    }
                    else
                    {
                        // Find specific version
                        if (nix < m_uninstalledPhysicalLicenses.Count)
                        {
                            // Only an insertion point inside the list is examined. The candidate
                            // is the entry just before it, except at 0, where the first entry
                            // itself is tested.
                            if (0 < nix)
                                nix--;

                            PhysicalLicenseKey testKey = m_uninstalledPhysicalLicenses.Keys[nix];
                            if (testKey.MatchAnyVersion &&
                                testKey.Feature.Equals(key.Feature))
                            {
                                ffIndex = nix;
                            }
                        }
                    }
                }
            }

            // Trace output only. Verbose tracing also dumps the whole list, subject to the
            // throttle in PrintUninstalledLicenseList.
            if (m_debug.TraceInfo)
            {
                if (m_debug.TraceVerbose)
                {
                    PrintUninstalledLicenseList();
                }

                if (0 <= ffIndex)
                {
                    {
                        IPhysicalLicenseCreationInfo ci = m_uninstalledPhysicalLicenses.Values[ffIndex];
                        Trace.WriteLine(
                            string.Format(
                            "FindPhysicalLicenseInUninstalledList({0}) returning {1}",
                            key,
                            ffIndex),
                            LicenseHandler.m_debug.DisplayName);
                        Trace.WriteLine(
                            string.Format(
                            "      Found {0} = {1}:{2} '{3}'",
                            ffIndex, ci.Feature, ci.Version, ci.Description),
                            LicenseHandler.m_debug.DisplayName);
                    }
                }
                else
                {
                    int nix = ~ffIndex;
                    IPhysicalLicenseCreationInfo ci = nix < m_uninstalledPhysicalLicenses.Count
                            ? m_uninstalledPhysicalLicenses.Values[nix]
                            : null;

                    Trace.WriteLine(
                        string.Format(
                        "FindPhysicalLicenseInUninstalledList({0}) returning {1}",
                        key,
                        ffIndex),
                        LicenseHandler.m_debug.DisplayName);

                    if (ci != null)
                    {
                        Trace.WriteLine(
                            string.Format(
                            "      Not found, next larger {0} = {1}:{2} '{3}'",
                            nix, ci.Feature, ci.Version, ci.Description),
                            LicenseHandler.m_debug.DisplayName);
                    }
                    else
                    {
                        Trace.WriteLine("      Not found, larger than any in the list",
                            LicenseHandler.m_debug.DisplayName);
                    }
                }
            }

            return ffIndex;
        }

        /// <summary>
        /// Throttle state shared by all instances. The list is printed only when its count has
        /// moved by at least 10 since the last print, unless output is forced.
        /// </summary>
        static bool _uninstalledPhysLicListDoDebugOutput = true;
        static int _uninstalledPhysLicListLastOutputCount = 0;
        static int _uninstalledPhysLicListOutputEveryN = 10;

        /// <summary>
        /// Example: last printed at count 3 and now 12 gives a change of 9 &lt; 10, so nothing is
        /// printed; at 13 it prints and remembers 13. Entries are written eight per trace line,
        /// each line starting with the index of its first entry, as in "[008]: ...".
        /// </summary>
        private void PrintUninstalledLicenseList(bool forceOutput = false)
        {
            StringBuilder sb;

            if (!forceOutput)
            {
                if (!_uninstalledPhysLicListDoDebugOutput)
                    return;

                int change = Math.Abs(_uninstalledPhysLicListLastOutputCount - m_uninstalledPhysicalLicenses.Count);
                if (change < _uninstalledPhysLicListOutputEveryN)
                    return;
            }

            _uninstalledPhysLicListLastOutputCount = m_uninstalledPhysicalLicenses.Count;

            Trace.WriteLine(
                string.Format("Uninstalled (but valid) Physical License list, count={0}:", m_uninstalledPhysicalLicenses.Count),
                m_debug.DisplayName);
            sb = new StringBuilder();
            for (int i = 0; i < m_uninstalledPhysicalLicenses.Count; i++)
            {
                // (i & 7) == 0 holds at 0, 8, 16 and so on, so each new line begins every eight
                // entries.
                if ((i & 7) == 0)
                {
                    if (sb.Length > 0)
                        Trace.WriteLine(sb.ToString(), LicenseHandler.m_debug.DisplayName);
                    sb = new StringBuilder();
                    sb.AppendFormat("    [{0}]: {1}", i.ToString("000"), m_uninstalledPhysicalLicenses.Values[i].Key);
                }
                else
                {
                    sb.Append(", ");
                    sb.Append(m_uninstalledPhysicalLicenses.Values[i].Key);
                }
            }
            if (sb.Length > 0)
                Trace.WriteLine(sb.ToString(), LicenseHandler.m_debug.DisplayName);
        }

        /// <summary>
        /// Out-of-range indexes are ignored. The license is built with the version that is actually
        /// installed and stamped with this handler's own assembly token. A replace is not forced,
        /// so an existing license for the key stays.
        /// </summary>
        private void AddPhysicalLicenseFromUninstalledList(int index, string installedLicenseVersion)
        {
            if (index < 0)
                return;
            if (m_uninstalledPhysicalLicenses.Count <= index)
                return;

            IPhysicalLicenseCreationInfo createInfo = null;
            lock (m_uninstalledPhysicalLicenses)
            {
                createInfo = m_uninstalledPhysicalLicenses.Values[index];
                // Specific-version definitions leave the list when promoted. Wildcard ones stay so
                // that each installed version can be promoted on its own.
                if (createInfo.Version != "*")
                {
                    // If wild thing, don't remove since only an individual
                    // versions is being promoted to physical license.
                    m_uninstalledPhysicalLicenses.RemoveAt(index);
                }
            }

            // The removal above has already happened, so a definition rejected here also
            // disappears from the uninstalled list.
            if (!PassesModelFilter(createInfo.Feature))
                return;

            IPhysicalLicense physicalLicense;
            // Multi-pack definitions get MultiPackPhysicalLicenseBase; all other definitions get
            // PhysicalLicenseBaseEx.
            if (createInfo is MultiPackPhysicalLicenseCreationInfo)
                physicalLicense = new MultiPackPhysicalLicenseBase(this, createInfo, installedLicenseVersion);
            else
                physicalLicense = new Agilent.SA.PhysicalLicenses.PhysicalLicenseBaseEx(this, createInfo, installedLicenseVersion);

            if (null != physicalLicense)
            {
                string pubKeyToken = GetPublicKeyToken(Assembly.GetExecutingAssembly().FullName);
                physicalLicense = AddPhysicalLicense(physicalLicense, pubKeyToken, false);
            }

            if (m_debug.TraceInfo)
            {
                Trace.WriteLine(
                    string.Format(
                        "Added PhysicalLicense from uninstalled list: {0}",
                        createInfo.Key),
                        LicenseHandler.m_debug.DisplayName);
            }
        }

        /// <summary>
        /// Promotes uninstalled definitions for a key into live physical licenses. It does nothing
        /// when the exact key already exists or fails the model filter. A "*" version expands to
        /// every version installed in any cache, each looked up separately. Exceptions are traced
        /// and published but not rethrown, so event handlers and the storage coordinator carry on.
        /// </summary>
        private void CheckForUninstalledValidLicense(PhysicalLicenseKey key)
        {
            try
            {
                if (_physicalFeatures.Contains(key))
                {
                    // This license exists and may be found by a future call to GetPhysicalLicenseList()
                    // There is no need to promote to physical license from uninstalled list
                    return;
                }

                if (!PassesModelFilter(key.Feature)) return;

                // This feature is not already in the list, so check if it is in the uninstalled list
                IEnumerable<string> versions;
                // A wildcard with no installed versions anywhere promotes nothing.
                if (key.VersionText != "*")
                    versions = new List<string> { key.VersionText };
                else
                    versions = GetInstalledLicenseVersions(key.Feature);

                foreach (string ver in versions)
                {
                    // The caller's key object is reused when the version text is unchanged.
                    PhysicalLicenseKey targetKey = ver == key.VersionText ? key : new PhysicalLicenseKey(key.Feature, ver);
                    int ffIndex = FindPhysicalLicenseInUninstalledList(targetKey);
                    if (0 <= ffIndex)
                    {
                        // Found it
                        AddPhysicalLicenseFromUninstalledList(ffIndex, ver);
                    }
                }
            }
            catch (Exception ex)
            {
                string txt = string.Format("Exception checking for uninstalled valid physical license: {0}", key);
                Trace.WriteLine(txt, LicenseHandler.m_debug.DisplayName);
                Trace.WriteLine("    Exception Msg: " + ex.Message, LicenseHandler.m_debug.DisplayName);
                Trace.WriteLine("    Stack Trace: " + ex.StackTrace, LicenseHandler.m_debug.DisplayName);

                MessageLogger.Instance.PublishException(txt, ex);
            }
        }

        internal static string GetPublicKeyToken(string fullName)
        {
            string result = "null";
            string[] parts = fullName.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                int offset = parts[i].IndexOf("PublicKeyToken=");
                if (offset >= 0)
                {
                    offset += "PublicKeyToken=".Length;
                    result = parts[i].Substring(offset);
                }
            }
            return result;
        }
        #endregion Physical

        #region Logical

        /// <summary>
        /// Load failures are published and swallowed, so LoadLogicalLicenses never sees them from
        /// here. The AssemblyName overload below behaves the same way.
        /// </summary>
        private void LoadLogicalLicense(string filename)
        {
            Assembly myAssembly;
            try
            {
                myAssembly = Assembly.Load(filename);
            }
            catch (Exception ex)
            {
                MessageLogger.Instance.PublishException("Failed to load the Assembly of " + filename, ex);
                return;
            }
            CreateAndAddLogicalLicenses(myAssembly);
        }

        private void LoadLogicalLicense(AssemblyName asmName)
        {
            Assembly myAssembly;
            try
            {
                myAssembly = Assembly.Load(asmName);
            }
            catch (Exception ex)
            {
                MessageLogger.Instance.PublishException("Failed to load the Assembly of " + asmName.FullName, ex);
                return;
            }
            CreateAndAddLogicalLicenses(myAssembly);
        }

        /// <summary>
        /// Every concrete type recognized by IsDerivedFromLogicalLicenseBase is instantiated. An
        /// existing license for the same feature is disposed when it implements IDisposable, then
        /// replaced. Construction or initialization failures are published per type and the loop
        /// continues.
        /// </summary>
        private void CreateAndAddLogicalLicenses(Assembly myAssembly)
        {
            Type[] assemblyTypes = myAssembly.GetTypes();
            foreach (Type type in assemblyTypes)
            {
                if (!type.IsAbstract)
                {
                    if (IsDerivedFromLogicalLicenseBase(type))
                    {
                        ILogicalLicense logicalLicense = null;
                        try
                        {
                            logicalLicense = (ILogicalLicense)myAssembly.CreateInstance(type.FullName);
                        }
                        catch (Exception ex)
                        {
                            MessageLogger.Instance.PublishException("CreateAndAddLogicalLicenses - creating " + type.FullName, ex);
                        }
                        if (null == logicalLicense)
                        {
                            continue;
                        }

                        string feature = logicalLicense.Feature;
                        // Replacement, token stamping and Initialize all run inside the
                        // _logicalLicenseState lock. Readers such as IsValid never see a removed
                        // license or one that has not been initialized yet.
                        lock (_logicalLicenseState)
                        {
                            if (_logicalFeatures.ContainsKey(feature))
                            {
                                IDisposable disp = _logicalFeatures[feature] as IDisposable;
                                if (disp != null)
                                {
                                    disp.Dispose();
                                }
                                _logicalFeatures.Remove(feature);
                            }

                            logicalLicense.PublicKeyToken = GetPublicKeyToken(myAssembly.FullName);
                            _logicalFeatures.Add(feature, logicalLicense);
                            Trace.WriteLineIf(m_debug.TraceInfo, "Added LogicalLicense: " + feature, m_debug.DisplayName);

                            try
                            {
                                InitializeLogicalLicenses(logicalLicense);
                            }
                            catch (Exception ex)
                            {
                                MessageLogger.Instance.PublishException("CreateAndAddLogicalLicenses - initializing" + type.FullName, ex);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks the base-type chain by simple name and returns true on any of the listed base
        /// names. Example: C : B : LogicalLicenseBase gives true when B's namespace starts with
        /// "Agilent.SA.", because recursion reaches B's base. If B lives elsewhere the walk stops
        /// and the result is false.
        /// </summary>
        private bool IsDerivedFromLogicalLicenseBase(Type type)
        {
            string s = type.BaseType.Name;
            if (string.IsNullOrWhiteSpace(s)) return false;

            if (s.Equals("LogicalLicenseBase")) return true;

            // Enables support for simple lics based on AOI licenses
            if (s.Equals("SimpleHwLogicalLicense")) return true;
            if (s.Equals("SimpleHwLogicalLicenseNoDisplayTerm")) return true;

            // Added for revenue recognition control installed license in N9020B
            if (s.Equals("RevenueRecognitionLicenseN9060ABase")) return true;

            if (s.Equals("HwLogicalLicenseWithTermination")) return true;

            // Recursion continues only through base types in namespaces starting with
            // "Agilent.SA.".
            if (type.BaseType.Namespace.StartsWith("Agilent.SA."))
                return IsDerivedFromLogicalLicenseBase(type.BaseType);

            return false;
        }

        /// <summary>
        /// Builds creation info from the first attribute whose type is exactly
        /// LicensedFeatureAttribute; derived attribute types do not match. The result has an empty
        /// description, no user interface and all operating systems. Without such an attribute it
        /// returns null.
        /// </summary>
        private IPhysicalLicenseCreationInfo MakePhysicalLicenseCreateInfo(Type type)
        {
            PhysicalLicenseCreationInfo createInfo = null;

            object[] atts = type.GetCustomAttributes(false);
            for (int i = 0; i < atts.Length; i++)
            {
                Type t = atts[i].GetType();
                if (t.Equals(typeof(LicensedFeatureAttribute)))
                {
                    LicensedFeatureAttribute lic = atts[i] as LicensedFeatureAttribute;

                    createInfo = new PhysicalLicenseCreationInfo(lic.FeatureValue, lic.Version,
                        string.Empty,
                        // The "aux" strings for these are empty, but will be filled in
                        // when they are instantiated into full physical license objects
                        EnablesUiType.NoUserInterface,
                        // all os - This info is available through a license factory for each license if additional
                        //  cases get interesting
                        PhysicalLicenseOS.All,
                        null);
                    break;
                }
            }

            return createInfo;
        }

        #endregion Logical
        #endregion Initialization Methods

        #region License State Evaluation

        /// <summary>
        /// Group lookup across the caches in order: valid ALP licenses matching the group, then
        /// modular modules, then bundle authorizations, then service enables; the first hit wins. A
        /// blank groupId returns false. The modular check passes only groupId, while the bundle and
        /// service checks also receive searchBy.
        /// </summary>
        public bool IsLicenseInstalled(string groupId, GroupByEnum searchBy = GroupByEnum.All)
        {
            if (string.IsNullOrWhiteSpace(groupId))
            {
                return false;
            }

            bool isInstalled = false;

            InstalledLicense[] installedLicenses = m_installedLicensesCache.GetInstalledLicenses();
            foreach (InstalledLicense inst in installedLicenses)
            {
                if (inst.MatchesGroup(groupId, searchBy) && inst.IsValid)
                {
                    isInstalled = true;
                    break;
                }
            }

            if (!isInstalled)
            {
                isInstalled = m_modularSaLicenseCache.IsFeatureLicensed(groupId);
            }

            if (!isInstalled)
            {
                isInstalled = m_bundleAuthorizedLicenseCache.IsValid(groupId, searchBy);
            }

            if (!isInstalled)
            {
                isInstalled = m_serviceEnabledLicenseCache.IsLicensed(groupId, searchBy);
            }

            return isInstalled;
        }

        /// <summary>
        /// Only ALP is consulted here, with validation. It returns true at the first
        /// LicensedFeatureAttribute whose feature and version are installed.
        /// </summary>
        public bool IsLicenseInstalled(Type type)
        {
            bool installed = false;
            object[] atts = type.GetCustomAttributes(false);
            for (int i = 0; i < atts.Length; i++)
            {
                Type t = atts[i].GetType();
                if (t.Equals(typeof(LicensedFeatureAttribute)))
                {
                    LicensedFeatureAttribute lic = atts[i] as LicensedFeatureAttribute;

                    PhysicalLicenseKey key = new PhysicalLicenseKey(lic.FeatureValue, lic.Version);
                    // The "attribute" provides no knowledge of "floating, e.g. Signal Streaming ..
                    if (m_installedLicensesCache.IsLicensed(key, true))
                    {
                        installed = true;
                        break;
                    }
                }
            }
            return installed;
        }

        /// <summary>
        /// Uses the same four-cache order as the group overload, keyed by the creation info.
        /// validate affects only the ALP check. A null createInfo returns false.
        /// </summary>
        public bool IsLicenseInstalled(IPhysicalLicenseCreationInfo createInfo, bool validate = true)
        {
            if (createInfo == null)
                return false;

            bool installed = false;
            PhysicalLicenseKey key = createInfo.Key;

            if (m_installedLicensesCache.IsLicensed(key, validate))
            {
                installed = true;
            }

            if (!installed)
            {
                installed = m_modularSaLicenseCache.IsFeatureLicensed(createInfo.Feature, createInfo.Version);
            }

            if (!installed)
            {
                installed = m_bundleAuthorizedLicenseCache.IsValid(createInfo);
            }

            if (!installed)
            {
                installed = m_serviceEnabledLicenseCache.IsLicensed(createInfo);
            }

            return installed;
        }

        /// <summary>
        /// Merges the versions reported by all four caches into a sorted set of keys. The result
        /// therefore follows PhysicalLicenseKey order and lists each version once.
        /// </summary>
        private IEnumerable<string> GetInstalledLicenseVersions(string feature)
        {
            SortedSet<PhysicalLicenseKey> cummulativeKeys = new SortedSet<PhysicalLicenseKey>();

            BuildVersionList(feature, cummulativeKeys, m_installedLicensesCache.GetLicenseVersions(feature));
            BuildVersionList(feature, cummulativeKeys, m_modularSaLicenseCache.GetLicenseVersions(feature));
            BuildVersionList(feature, cummulativeKeys, m_bundleAuthorizedLicenseCache.GetLicenseVersions(feature));
            BuildVersionList(feature, cummulativeKeys, m_serviceEnabledLicenseCache.GetLicenseVersions(feature));

            List<string> result = new List<string>();
            foreach (PhysicalLicenseKey key in cummulativeKeys)
            {
                result.Add(key.VersionText);
            }

            return result;
        }

        private void BuildVersionList(string feature, SortedSet<PhysicalLicenseKey> cummulativeKeys,
                                                            IEnumerable<string> versionList)
        {
            foreach (string ver in versionList)
            {
                PhysicalLicenseKey key = new PhysicalLicenseKey(feature, ver);
                if (!cummulativeKeys.Contains(key))
                    cummulativeKeys.Add(key);
            }
        }

        public bool IsLicenseInstalled(string feature, string ver)
        {
            PhysicalLicenseKey key = new PhysicalLicenseKey(feature, ver);
            return IsLicenseInstalled(key, null);  // no IPhysicalLicense object (used for "floating) *possibly None)
        }

        public bool IsLicenseInstalled(IPhysicalLicense feature)
        {
            return IsLicenseInstalled(feature.Key, feature);
        }

        public bool IsLicenseInstalled(PhysicalLicenseKey key)
        {
            return IsLicenseInstalled(key, null); // no IPhysicalLicense object (used for "floating) *possibly None)
        }

        /// <summary>
        /// Checks the caches in the usual order. On the first hit it records that cache as the
        /// license's provider, which RevaluateRemovedExpiredPhysicalLicense later inspects. The ALP
        /// check always validates.
        /// </summary>
        private bool IsLicenseInstalled(PhysicalLicenseKey key, IPhysicalLicense license)
        {
            // Callers without an object get the stored license for the key, so the provider still
            // gets recorded.
            if (license == null && _physicalFeatures.Contains(key))
            {
                license = _physicalFeatures[key];
            }

            bool licInstalled = m_installedLicensesCache.IsLicensed(key, true);
            if (licInstalled)
            {
                SetPhysicalLicenseProvider(license, m_installedLicensesCache);
            }

            if (!licInstalled)
            {
                licInstalled = m_modularSaLicenseCache.IsFeatureLicensed(key.Feature, key.VersionText);
                if (licInstalled)
                {
                    SetPhysicalLicenseProvider(license, m_modularSaLicenseCache);
                }
            }

            if (!licInstalled)
            {
                licInstalled = m_bundleAuthorizedLicenseCache.IsValid(key);
                if (licInstalled)
                {
                    SetPhysicalLicenseProvider(license, m_bundleAuthorizedLicenseCache);
                }
            }

            if (!licInstalled)
            {
                licInstalled = m_serviceEnabledLicenseCache.IsLicensed(key);
                if (licInstalled)
                {
                    SetPhysicalLicenseProvider(license, m_serviceEnabledLicenseCache);
                }
            }

            return licInstalled;
        }

        #endregion License State Evaluation

        #region PhysicalLicense State - SetPhysicalLicenses

        /// <summary>
        /// Refreshes license state. Service-enabled keys are promoted, installed info is gathered
        /// (unvalidated ALP licenses included when validate is false), and state is updated under
        /// the table's write lock. When nothing is installed it returns before the write lock, so
        /// the bundle and service passes are skipped as well. Info tracing then dumps every defined
        /// license, with uninstalled ones at verbose level.
        /// </summary>
        public void SetPhysicalLicenses(bool validate = true)
        {
            foreach (PhysicalLicenseKey key in m_serviceEnabledLicenseCache.GetAuthorizedKeys())
            {
                CheckForUninstalledValidLicense(key);
            }

                SortedDictionary<PhysicalLicenseKey, CustomerLicenseInfo> installedLicenses = GetInstalledCustomerLicenseInfo(validate);

            if (installedLicenses.Count == 0)
                return;

            // Shared by all three passes, so a key set by an earlier pass is not set again by a
            // later one.
            Dictionary<PhysicalLicenseKey, bool> keysAlreadySet = new Dictionary<PhysicalLicenseKey, bool>();

            // The write lock blocks GetInstalledCustomerLicenseInfo's read-locked snapshot while
            // states change.
            _physicalFeatures.StateLock.DoInWriteLock(DoSetPhysicalLicenses, installedLicenses, keysAlreadySet);

            if (m_debug.TraceInfo)
            {
                Trace.WriteLine("SetPhysicalLicense() summary:", m_debug.DisplayName);
                DefinedPhysLicEntry[] defList = GetDefinedPhysicalLicenseList(m_debug.TraceVerbose);
                foreach (DefinedPhysLicEntry entry in defList)
                {
                    Trace.WriteLine("\t" + entry.ToPaddedString());
                }
            }
        }

        /// <summary>
        /// The pass order sets the priority: installed and module rows first, then bundle
        /// authorizations for keys not licensed by ALP, then service enables. The model bundle
        /// state is refreshed before all of them.
        /// </summary>
        private void DoSetPhysicalLicenses(SortedDictionary<PhysicalLicenseKey, CustomerLicenseInfo> installedLicenses,
                                            Dictionary<PhysicalLicenseKey, bool> keysAlreadySet)
        {
            //
            // Add If Correct Model Number
            //
            if (m_modelBasedBundle != null)
            {
                SetModelBasedBundleState();
            }

            //
            // Go through list of physicalLicenses & update state
            //
            foreach (KeyValuePair<PhysicalLicenseKey, CustomerLicenseInfo> pair in installedLicenses)
            {
                CustomerLicenseInfo info = pair.Value as CustomerLicenseInfo;
                PhysicalLicenseKey key = pair.Key;

                // The AUS feature maps to its fixed license key
                if (info.Feature == "AUS")
                {
                    key = InstalledLicensesCache.AusLicenseKey;
                }

                IPhysicalLicense license = _physicalFeatures.Contains(key) ? _physicalFeatures[key] : null;
                if (license != null)
                {
                    Trace.WriteLineIf(m_debug.TraceVerbose,
                        "Setting status for PhysicalLicense: " + key, m_debug.DisplayName);

                    if (_physicalLicenseProviders.ContainsKey(info.LicenseSource))
                    {
                        SetPhysicalLicenseProvider(license, _physicalLicenseProviders[info.LicenseSource]);
                    }

                    license.ExpirationDate = info.ExpirationDate;
                    license.LicenseKey = info.EnabledBy;
                    // Rows from ALP licenses whose validity is still unknown leave the license
                    // Unknown. Module rows and other synthetic rows report HasBeenValidated as
                    // true.
                    license.State = info.HasBeenValidated ? PhysicalLicenseState.ValidNonFloat
                                                            : PhysicalLicenseState.Unknown;

                    keysAlreadySet.Add(key, true);
                    license.Notify();
                }
            }

            // Do 2nd pass for bundle ones that are already set, this will allow for bundle prerequisites
            PhysicalLicenseKey[] applicableBundleAuths = m_bundleAuthorizedLicenseCache.GetKeys();
            // Second pass: a bundle applies only to a defined license that ALP does not license,
            // that pass one did not set, and that the bundle cache still judges valid.
            foreach (PhysicalLicenseKey key in applicableBundleAuths)
            {
                IPhysicalLicense license = _physicalFeatures.Contains(key) ? _physicalFeatures[key] : null;
                if (license != null &&
                    !m_installedLicensesCache.IsLicensed(key, true) &&
                    !keysAlreadySet.ContainsKey(key) &&
                    m_bundleAuthorizedLicenseCache.IsValid(license))
                {
                    keysAlreadySet.Add(key, true);

                    SetPhysicalLicenseProvider(license, m_bundleAuthorizedLicenseCache);
                    m_bundleAuthorizedLicenseCache.SetBundledLicenseState(license);
                }
            }

            // Do 3rd pass for any options created by service backdoors that may be prerequisites.
            PhysicalLicenseKey[] applicableServices = m_serviceEnabledLicenseCache.GetAuthorizedKeys();
            // Third pass: service enables fill in only keys that neither earlier pass set.
            foreach (PhysicalLicenseKey key in applicableServices)
            {
                IPhysicalLicense license = _physicalFeatures.Contains(key) ? _physicalFeatures[key] : null;
                if (license != null &&
                    !keysAlreadySet.ContainsKey(key) &&
                    m_serviceEnabledLicenseCache.IsLicensed(license))
                {
                    keysAlreadySet.Add(key, true);

                    SetPhysicalLicenseProvider(license, m_serviceEnabledLicenseCache);
                    m_serviceEnabledLicenseCache.SetLicenseState(license);
                }
            }
        }

        /// <summary>
        /// Expiration is set to DateTime.MaxValue formatted in the current culture, and the key
        /// text names the model. The state becomes ValidNonFloat or Invalid according to
        /// ModelNumberIsValid, with a notification only when it actually changes. Both callers make
        /// sure m_modelBasedBundle is not null.
        /// </summary>
        private void SetModelBasedBundleState()
        {
            Trace.WriteLineIf(m_debug.TraceVerbose,
                "Setting status for ModelBasedBundle PhysicalLicense: " + m_modelNumber,
                m_debug.DisplayName);

            IPhysicalLicense license = m_modelBasedBundle;

            DateTime exp = DateTime.MaxValue;
            license.ExpirationDate = exp.ToString();
            m_modelBasedBundle.LicenseKey = "Automatic with " + m_modelNumber;

            if (ModelNumberIsValid)
            {
                if (m_modelBasedBundle.State != PhysicalLicenseState.ValidNonFloat)
                {
                    m_modelBasedBundle.State = PhysicalLicenseState.ValidNonFloat;
                    m_modelBasedBundle.Notify();
                }
            }
            else
            {
                if (m_modelBasedBundle.State != PhysicalLicenseState.Invalid)
                {
                    m_modelBasedBundle.State = PhysicalLicenseState.Invalid;
                    m_modelBasedBundle.Notify(PhysicalLicenseEventType.Invalidated);
                }
            }
        }

        /// <summary>
        /// Only PhysicalLicenseBase instances carry a provider; a null license and other
        /// implementations are left unchanged.
        /// </summary>
        private void SetPhysicalLicenseProvider(IPhysicalLicense license, IPhysicalLicenseProvider provider)
        {
            if (license != null)
            {
                PhysicalLicenses.PhysicalLicenseBase licenseBase = license as PhysicalLicenses.PhysicalLicenseBase;
                if (licenseBase != null)
                {
                    licenseBase.Provider = provider;
                }
            }
        }

        /// <summary>
        /// Snapshot of installed licenses taken under the table's read lock, sorted by key.
        /// </summary>
        private SortedDictionary<PhysicalLicenseKey, CustomerLicenseInfo> GetInstalledCustomerLicenseInfo(bool validate = true)
        {
            DiagTimer t1 = DiagTimer.ConditionallyCreateTimer("GetInstalledCustomerLicenseInfo(" + validate.ToString() + ")",
                                startLevel: TraceLevel.Verbose, isBoot: false);

            SortedDictionary<PhysicalLicenseKey, CustomerLicenseInfo> installedLicenses =
                _physicalFeatures.StateLock.DoInReadLock<bool, SortedDictionary<PhysicalLicenseKey, CustomerLicenseInfo>>(
                                                                GetInstalledCustLiceInfoLocked, validate);

            if (t1 != null) t1.Stop("Count=" + installedLicenses.Count.ToString());

            return installedLicenses;
        }

        /// <summary>
        /// Module rows go in first, so when a module and an ALP license share a key, the module row
        /// is kept. With validate, invalid ALP licenses are left out. A null array from the cache
        /// counts as empty.
        /// </summary>
        private SortedDictionary<PhysicalLicenseKey, CustomerLicenseInfo> GetInstalledCustLiceInfoLocked(bool validate)
        {
            SortedDictionary<PhysicalLicenseKey, CustomerLicenseInfo> licenses = new SortedDictionary<PhysicalLicenseKey, CustomerLicenseInfo>();

            foreach (ModularSAModuleLicenseManager.ModularCustomerInfo modInfo in m_modularSaLicenseCache.LicensedInfo)
            {
                CustomerLicenseInfo info = new CustomerLicenseInfo(LicenseSourceEnum.Module,
                                                modInfo.Feature, modInfo.OptionCode, modInfo.EnabledBy);

                if (!licenses.ContainsKey(info.Key))
                    licenses.Add(info.Key, info);
            }

            InstalledLicense[] installedLicenses = m_installedLicensesCache.GetInstalledLicenses();
            if (installedLicenses == null)
                installedLicenses = new InstalledLicense[0];

            foreach (InstalledLicense inst in installedLicenses)
            {
                if (validate && !inst.IsValid)
                {
                    continue;
                }

                CustomerLicenseInfo info = new CustomerLicenseInfo(inst, m_modelNumber);
                if (!licenses.ContainsKey(info.Key))
                    licenses.Add(info.Key, info);
            }

            return licenses;
        }

        #region Customer Info

        /// <summary>
        /// One row of installed-license data. It is built either from an ALP license, with option
        /// code and hardware flag taken from its template data, or from caller values that default
        /// to version 1.000 and a permanent expiration. Rows compare and print by key.
        /// </summary>
        private class CustomerLicenseInfo : LicenseInfoBase, IComparable<CustomerLicenseInfo>
        {
            public CustomerLicenseInfo(InstalledLicense alpLicense, string modelNum)
                : base(alpLicense.Key, alpLicense.LicenseSource)
            {
                _installedLicense = alpLicense;
                ExpirationDate = alpLicense.License.ExpirationDate;
                // Spaces are removed from the ALP signature before it is stored as EnabledBy.
                EnabledBy = alpLicense.License.Signature.Replace(" ", "");
                OptionCode = TemplateData.Option;
                // True when the template's base id equals the model number. Only rows with IsHW
                // contribute codes to GetHardwareOptionList.
                IsHW = (TemplateData.BaseId == modelNum);
                CheckoutState = PhysLicCheckoutState.None;
            }

            public CustomerLicenseInfo(LicenseSourceEnum source, string feature, string optCode, string enabledBy,
                                        string version = DefaultLicenseVersion, string expirationDate = PermanentTag, bool isHw = true,
                                        PhysLicCheckoutState checkoutState = PhysLicCheckoutState.None) 
                : base (new PhysicalLicenseKey(feature, version), source)
            {
                ExpirationDate = expirationDate;
                EnabledBy = enabledBy;
                OptionCode = optCode;
                IsHW = isHw;
                CheckoutState = checkoutState;
            }

            public string OptionCode { get; private set; }
            public string ExpirationDate { get; private set; }
            public string EnabledBy { get; private set; }
            public bool IsHW { get; private set; }
            public PhysLicCheckoutState CheckoutState { get; private set; }

            /// <summary>
            /// A row with no ALP license behind it is always treated as valid and already
            /// validated.
            /// </summary>
            public bool IsValid { get { return _installedLicense == null || _installedLicense.IsValid; } }
            public bool HasBeenValidated { get { return _installedLicense == null || _installedLicense.ValidationState != InstalledLicenseValidationEnum.ValidityUnknown; } }

            private InstalledLicense _installedLicense = null;

            public int CompareTo(CustomerLicenseInfo other)
            {
                return Key.CompareTo(other.Key);
            }

            public override string ToString()
            {
                return Key.ToString();
            }
        }

        #endregion

        /// <summary>
        /// Diagnostic list keyed by license key: the model bundle first, then defined physical
        /// licenses, then optionally the uninstalled definitions. The first entry for a key wins
        /// and later duplicates are only traced.
        /// </summary>
        private DefinedPhysLicEntry[] GetDefinedPhysicalLicenseList(bool includeUninstalled)
        {
            SortedList<PhysicalLicenseKey, DefinedPhysLicEntry> theList = new SortedList<PhysicalLicenseKey, DefinedPhysLicEntry>();
            if (m_modelBasedBundle != null)
            {
                theList.Add(m_modelBasedBundle.Key, new DefinedPhysLicEntry(DefinedPhysLicEnum.Model, m_modelBasedBundle));
            }

            foreach (PhysicalLicenseKey key in _physicalFeatures.Keys)
            {
                IPhysicalLicense physLic = _physicalFeatures[key];
                if (physLic == null)
                    continue;

                if (!theList.ContainsKey(key))
                {
                    theList.Add(key, new DefinedPhysLicEntry(DefinedPhysLicEnum.Installed, physLic));
                }
                else
                {
                    Trace.WriteLineIf(m_debug.TraceWarning,
                        "Duplicate physical license in _physicalFeatures: " + key.ToString(),
                        m_debug.DisplayName);
                }
            }

            if (includeUninstalled)
            {
                foreach (IPhysicalLicenseCreationInfo ci in m_uninstalledPhysicalLicenses.Values)
                {
                    PhysicalLicenseKey key = ci.Key;
                    if (!theList.ContainsKey(key))
                    {
                        theList.Add(key, new DefinedPhysLicEntry(DefinedPhysLicEnum.Uninstalled, ci));
                    }
                    else
                    {
                        Trace.WriteLineIf(m_debug.TraceWarning,
                            "Duplicate physical license in m_uninstalledPhysicalLicenses: " + key,
                            m_debug.DisplayName);
                    }
                }
            }

            DefinedPhysLicEntry[] physList = new DefinedPhysLicEntry[theList.Count];
            theList.Values.CopyTo(physList, 0);

            return physList;
        }

        private enum DefinedPhysLicEnum
        {
            Model, Installed, Uninstalled
        }

        /// <summary>
        /// Pairs a license or creation info with where it came from. Its string forms catch any
        /// formatting failure and return "&lt;Format Error&gt;", so trace dumps do not throw.
        /// </summary>
        private class DefinedPhysLicEntry
        {
            public DefinedPhysLicEnum Source { get; private set; }
            public IPhysicalLicBaseInfo PhysLic { get; private set; }

            public DefinedPhysLicEntry(DefinedPhysLicEnum source, IPhysicalLicBaseInfo physLic)
            {
                Source = source;
                PhysLic = physLic;
            }

            private string SourceToPaddedString()
            {
                switch (Source)
                {
                    case DefinedPhysLicEnum.Uninstalled:
                        return " Uninstalled";
                    case DefinedPhysLicEnum.Model:
                        return "=====> Model";
                    case DefinedPhysLicEnum.Installed:
                        return "=> Installed";
                    default:
                        return "Unknown";
                }
            }

            public override string ToString()
            {
                try
                {
                    return string.Format("{0}, {1}", Source, PhysLic.StateSummary);
                }
                catch { return "<Format Error>"; }
            }

            public string ToPaddedString()
            {
                try
                {
                    return string.Format("{0}, {1}", SourceToPaddedString(), PhysLic.StateSummary);
                }
                catch { return "<Format Error>"; }
            }
        }

        /// <summary>
        /// Reloads service enables from the registry and promotes their keys. Promotion only finds
        /// definitions that earlier loads already parked in the uninstalled list.
        /// </summary>
        public void InitializeSpecialLicenses()
        {
            DiagTimer t1 = DiagTimer.ConditionallyCreateTimer("Initialize Special Licenses",
                                startLevel: TraceLevel.Verbose, isBoot: true);

            m_serviceEnabledLicenseCache.RecallFromRegistry();
            foreach (PhysicalLicenseKey key in m_serviceEnabledLicenseCache.GetAuthorizedKeys())
            {
                CheckForUninstalledValidLicense(key);
            }

            if (t1 != null) t1.Stop();
        }

        #endregion

        #region HwPhysicalLicense & Factory

        /// <summary>
        /// Mirrors the hardware factory load with the
        /// "&lt;model&gt;.SourceWaveformPhysicalLicenseAssembly" and "...Factory" settings. It
        /// never validates the model and has no once-only guard.
        /// </summary>
        private bool LoadSourceWaveformPhysicalLicensesViaFactory()
        {
            string assemblyName = xSAConfiguration.Instance.Settings.AppSettings[m_modelNumber + ".SourceWaveformPhysicalLicenseAssembly"];
            if (null == assemblyName)
                return false;

            string factoryType = xSAConfiguration.Instance.Settings.AppSettings[m_modelNumber + ".SourceWaveformPhysicalLicenseFactory"];
            if (null == factoryType)
                return false;

            return LoadPhysicalLicensesViaFactory(assemblyName, factoryType, false /*don't validate*/);
        }

        /// <summary>
        /// The logical license assembly named by "&lt;model&gt;.SourceWaveformLogicalLicense" is
        /// loaded only when the physical factory loaded and the setting is not empty. Exceptions
        /// from LoadLogicalLicenses reach the caller.
        /// </summary>
        public void InitializeSourceWaveformLicense()
        {
            DiagTimer t1 = DiagTimer.ConditionallyCreateTimer("Initialize Source Waveform Licenses",
                                startLevel: TraceLevel.Verbose, isBoot: true);

            bool logLicenseLoaded = LoadSourceWaveformPhysicalLicensesViaFactory();

            if (logLicenseLoaded)
            {
                string[] tempLoadList = new string[1];
                string logLicenseAssemblyName = xSAConfiguration.Instance.Settings.AppSettings[m_modelNumber + ".SourceWaveformLogicalLicense"];
                if (string.IsNullOrEmpty(logLicenseAssemblyName))
                    return;
                tempLoadList[0] = logLicenseAssemblyName;
                LoadLogicalLicenses(tempLoadList);
            }

            if (t1 != null) t1.Stop();
        }

        /// <summary>
        /// Boot sequence: physical definitions come from the once-only factory load or, when that
        /// reports false, from reflection over configured assemblies. Licenses that bundles
        /// authorize as hardware are then promoted, logical licenses load from
        /// "DefaultHardware.LogicalLicense", and SetPhysicalLicenses(false) sets state for ALP
        /// licenses not yet validated.
        /// </summary>
        public void InitializeHardwareLicenses()
        {
            DiagTimer t1 = DiagTimer.ConditionallyCreateTimer("Initialize HW Licenses - Physical",
                                startLevel: TraceLevel.Verbose, isBoot: true);
            bool physicalLicenseLoaded = LoadHwPhysicalLicensesViaFactory();
            if (!physicalLicenseLoaded)
            {
                LoadHwPhysicalLicensesViaReflection();
            }
            if (t1 != null) t1.Stop(physicalLicenseLoaded ? "Factory" : "Reflection");

            t1 = DiagTimer.ConditionallyCreateTimer("Initialize HW Licenses - HW Option Bundles",
                                startLevel: TraceLevel.Verbose, isBoot: true);
            // The argument true includes model-based features, so options granted by the model
            // bundle are promoted too.
            foreach (PhysicalLicenseKey key in
                              m_bundleAuthorizedLicenseCache.GetValidAuthorizedAsHwLicenses(true))
            {
                CheckForUninstalledValidLicense(key);
            }
            if (t1 != null) t1.Stop();

            t1 = DiagTimer.ConditionallyCreateTimer("Initialize HW Licenses - Logical",
                                startLevel: TraceLevel.Verbose, isBoot: true);
            string[] tempLoadList = new string[1];
            string defaultLogLicenseAssemblyName = xSAConfiguration.Instance.Settings.AppSettings["DefaultHardware.LogicalLicense"];
            tempLoadList[0] = defaultLogLicenseAssemblyName;
            LoadLogicalLicenses(tempLoadList);
            if (t1 != null) t1.Stop();

            t1 = DiagTimer.ConditionallyCreateTimer("Initialize HW Licenses - Evaluate",
                                startLevel: TraceLevel.Verbose, isBoot: true);
            // false keeps unvalidated ALP licenses in the snapshot; they end up Unknown instead of
            // being left out.
            SetPhysicalLicenses(false);
            if (t1 != null) t1.Stop();
        }

        /// <summary>
        /// Reads section "xSA.Hardware.&lt;model&gt;", maps each value through the
        /// "&lt;value&gt;.PhysicalLicense" app setting, and loads each distinct assembly name once.
        /// A missing section loads nothing.
        /// </summary>
        private void LoadHwPhysicalLicensesViaReflection()
        {
            IDictionary hardwareMy = xSAConfiguration.Instance.Settings.GetSection("xSA.Hardware." + m_modelNumber);
            if (null != hardwareMy)
            {
                // pre-hash the possibly duplicate physical license assemblies
                Dictionary<string, int> preload = new Dictionary<string, int>();
                IEnumerator e = hardwareMy.Values.GetEnumerator();
                while (e.MoveNext())
                {
                    string key = e.Current as string;
                    string txt = xSAConfiguration.Instance.Settings.AppSettings[key + ".PhysicalLicense"];
                    if (null != txt)
                    {
                        if (!preload.ContainsKey(txt))
                        {
                            preload.Add(txt, 0);
                        }
                    }
                }
                // move the pre-hash items to a protoarray
                string[] list = new string[preload.Count];
                IDictionaryEnumerator ide = (IDictionaryEnumerator)preload.GetEnumerator();
                int n = 0;
                while (ide.MoveNext())
                {
                    list[n++] = ide.Key as string;
                }
                LoadPhysicalLicenses(list);
            }
        }

        #region Logical Licenses

        /// <summary>
        /// First waits up to 20 for pending bundle notifications (the unit is defined by
        /// WaitForNotifications), so recent bundle changes show. Returns the logical license's
        /// State, and false for a null or unknown feature.
        /// </summary>
        public bool IsValid(string feature)
        {
            if (m_bundleAuthorizedLicenseCache != null)
                m_bundleAuthorizedLicenseCache.WaitForNotifications(20);

            lock (_logicalLicenseState)
            {
                if (feature != null)
                {
                    if (_logicalFeatures.ContainsKey(feature))
                    {
                        ILogicalLicense logLic = _logicalFeatures[feature];
                        return logLic.State;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Same as IsValid(feature), but the license's VersionText must equal version exactly; a
        /// null feature or version returns false.
        /// </summary>
        public bool IsValid(string feature, string version)
        {
            if (m_bundleAuthorizedLicenseCache != null)
                m_bundleAuthorizedLicenseCache.WaitForNotifications(20);

            lock (_logicalLicenseState)
            {
                // Not really used, but would fall to IsValid(feature)...
                if (feature != null && version != null)
                {
                    if (_logicalFeatures.ContainsKey(feature))
                    {
                        ILogicalLicense logLic = _logicalFeatures[feature];
                        if (logLic != null && logLic.VersionText.Equals(version))
                        {
                            return logLic.State;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// An unknown feature is ignored silently; the handler is attached to that license's
        /// Changed event.
        /// </summary>
        public void Subscribe(string feature, EventHandler handler)
        {
            lock (_logicalLicenseState)
            {
                if (_logicalFeatures.ContainsKey(feature))
                {
                    ILogicalLicense logLicense = _logicalFeatures[feature];
                    logLicense.Changed += handler;
                }
            }
        }

        public void UnSubscribe(string feature, EventHandler handler)
        {
            lock (_logicalLicenseState)
            {
                if (_logicalFeatures.ContainsKey(feature))
                {
                    ILogicalLicense logLicense = _logicalFeatures[feature];
                    logLicense.Changed -= handler;
                }
            }
        }

        /// <summary>
        /// Names come back in the sorted key order of the SortedDictionary.
        /// </summary>
        public string[] GetLicenseList()
        {
            int i = 0;
            int count = _logicalFeatures.Count;
            string[] featureList = new string[count];

            lock (_logicalLicenseState)
            {
                IDictionaryEnumerator e = (IDictionaryEnumerator)_logicalFeatures.GetEnumerator();

                while (e.MoveNext())
                {
                    string feature = e.Key as string;
                    featureList[i++] = feature;
                }

                return featureList;
            }
        }

        /// <summary>
        /// Returns the live logical license object typed as info, or null when the feature is
        /// unknown.
        /// </summary>
        public ILogicalLicenseInfo GetLicenseInfo(string feature)
        {
            lock (_logicalLicenseState)
            {
                if (_logicalFeatures.ContainsKey(feature))
                {
                    ILogicalLicenseInfo licenseInfo = _logicalFeatures[feature];
                    return licenseInfo;
                }
                return null;
            }
        }

        /// <summary>
        /// Succeeds only when the feature exists, has a property, and that property's runtime type
        /// implements ILogicalLicenseProperty&lt;TVal&gt;. In every other case property is null and
        /// the result is false.
        /// </summary>
        public bool TryGetLicenseProperty<TVal>(string feature, out ILogicalLicenseProperty<TVal> property)
                                        where TVal: System.IComparable
        {
            property = null;

            ILogicalLicenseInfo info = GetLicenseInfo(feature);
            if (info == null)
                return false;

            if (info.Property == null)
                return false;

            if (!typeof(ILogicalLicenseProperty<TVal>).IsAssignableFrom(info.Property.GetType()))
                return false;

            property = info.Property as ILogicalLicenseProperty<TVal>;
            return property != null;
        }

        /// <summary>
        /// LoadLogicalLicense already publishes assembly load failures. Exceptions that still
        /// escape, such as from GetTypes, are published and rethrown, and the remaining names are
        /// not loaded.
        /// </summary>
        public void LoadLogicalLicenses(string[] nameList)
        {
            for (int i = 0; i < nameList.Length; i++)
            {
                string filename = nameList[i];
                try
                {
                    LoadLogicalLicense(filename);
                }
                catch (Exception ex)
                {
                    MessageLogger.Instance.PublishException("LoadLogicalLicenses", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Reads the assembly identity from the file codebase\filename and then loads it by that
        /// name. Every failure is published and none is thrown.
        /// </summary>
        public void LoadLogicalLicense(string codebase, string filename)
        {
            try
            {
                AssemblyName asmName = AssemblyName.GetAssemblyName(codebase + @"\" + filename);
                LoadLogicalLicense(asmName);
            }
            catch (Exception ex)
            {
                MessageLogger.Instance.PublishException("LoadLogicalLicense", ex);
            }
        }
        #endregion Logical Licenses


        #region Extended Interface

        /// <summary>
        /// Throws KeyNotFoundException when the table yields null for the key.
        /// </summary>
        public PhysicalLicenseState GetPhysicalLicenseState(PhysicalLicenseKey key)
        {
            IPhysicalLicenseInfo license = (IPhysicalLicenseInfo)_physicalFeatures[key];

            if (null == license)
            {
                throw new KeyNotFoundException(String.Format("Invalid physical license key {0}", key.ToString()));
            }

            return license.State;
        }

        public void SubscribeToPhysicalLicense(PhysicalLicenseKey key, PhysicalLicenseChangeEventDelegate handler)
        {
            IPhysicalLicense license = _physicalFeatures[key];
            if (license != null)
                license.Changed += handler;
        }

        /// <summary>
        /// The handler is attached only when the caller's token equals the token stamped on the
        /// license from its assembly; otherwise nothing happens.
        /// </summary>
        public void SubscribeSecurelyToPhysicalLicense(PhysicalLicenseKey key,
            PhysicalLicenseChangeEventDelegate handler, String publicKeyToken)
        {
            IPhysicalLicense license = (IPhysicalLicense)_physicalFeatures[key];
            if ((license != null) && (license.PublicKeyToken.Equals(publicKeyToken)))
            {
                license.Changed += handler;
            }
        }

        public void UnSubscribeFromPhysicalLicense(PhysicalLicenseKey key, PhysicalLicenseChangeEventDelegate handler)
        {
            IPhysicalLicense license = _physicalFeatures[key];
            if (license != null)
                license.Changed -= handler;
        }

        public void UnSubscribeSecurelyFromPhysicalLicense(PhysicalLicenseKey key,
            PhysicalLicenseChangeEventDelegate handler, String publicKeyToken)
        {
            IPhysicalLicense license = (IPhysicalLicense)_physicalFeatures[key];
            if ((license != null) && (license.PublicKeyToken.Equals(publicKeyToken)))
            {
                license.Changed -= handler;
            }
        }

        /// <summary>
        /// Subscription for every physical license, and for groups, is delegated to the table.
        /// </summary>
        public void SubscribeToAllPhysicalLicenses(PhysicalLicenseChangeEventDelegate handler)
        {
            _physicalFeatures.SubscribeToAllPhysicalLicenses(handler);
        }

        public void UnSubscribeFromAllPhysicalLicenses(PhysicalLicenseChangeEventDelegate handler)
        {
            _physicalFeatures.UnSubscribeFromAllPhysicalLicenses(handler);
        }

        public void SubscribeToPhysicalLicenseGroup(string groupId, GroupByEnum groupType,
                                                    PhysicalLicenseGroupChangedDelegate handler)
        {
            _physicalFeatures.SubscribeToGroup(groupId, groupType, handler);
        }

        public void UnSubscribeToPhysicalLicenseGroup(string groupId, PhysicalLicenseGroupChangedDelegate handler)
        {
            _physicalFeatures.UnSubscribeToGroup(groupId, handler);
        }

        /// <summary>
        /// Subscribers are invoked by OnTimeRollbackDetected on the ALP callback thread.
        /// </summary>
        public void SubscribeToTimeRollbackedEvent(EventHandler handler)
        {
            this.TimeRollbackedEvent += handler;
        }

        public void UnSubscribeFromTimeRollbackedEvent(EventHandler handler)
        {
            this.TimeRollbackedEvent -= handler;
        }

        public PhysicalLicenseKey[] GetPhysicalLicenseList()
        {
            return _physicalFeatures.Keys;
        }

        public PhysicalLicenseKey[] GetPhysicalLicenseList(string groupId, GroupByEnum searchBy = GroupByEnum.All)
        {
            return _physicalFeatures.GetKeys(groupId, searchBy);
        }

        /// <summary>
        /// Forces the hardware factory load if it was never attempted, then merges installed rows,
        /// physics-reported options and hardware licenses authorized by bundles. Each row becomes
        /// "feature,version,signature", with ", C/O Required" added for checked-in rows. No rows
        /// give an empty array.
        /// </summary>
        public string[] GetInstalledPhysicalLicenseList(bool includeModelBasedFeatures)
        {
            if (!m_hwPhysicalLicenseFactoryInvoked)
                LoadHwPhysicalLicensesViaFactory();

            List<string> listLicenses = new List<string>();

            SortedDictionary<PhysicalLicenseKey, CustomerLicenseInfo> installedLicenses
                                    = GetInstalledCustomerLicenseInfo();

            AddPhysicsReportedOptions(installedLicenses);
            AddBundleAuthorizedHwToCustomerLicenseInfo(includeModelBasedFeatures, installedLicenses);

            if (installedLicenses.Count == 0)
            {
                return new string[0];
            }

            foreach (CustomerLicenseInfo licInfo in installedLicenses.Values)
            {
                listLicenses.Add(CreateLicenseInfoLine(licInfo));
            }

            return listLicenses.ToArray();
        }

        /// <summary>
        /// ALP rows take their signature text from RetrieveLicenseInfo, other rows use EnabledBy.
        /// Example: feature "MDL-ABC", version "1.000", EnabledBy "Enabled by X" and checkout state
        /// CheckedIn give "MDL-ABC,1.000,Enabled by X, C/O Required".
        /// </summary>
        private string CreateLicenseInfoLine(CustomerLicenseInfo licInfo)
        {
            string encodedSignature = (licInfo.LicenseSource == LicenseSourceEnum.ALP)
                                            ? RetrieveLicenseInfo(licInfo.Key)
                                            : licInfo.EnabledBy;

            string checkoutText = (licInfo.CheckoutState == PhysLicCheckoutState.CheckedIn)
                                    ? ", C/O Required"
                                    : string.Empty;

            return licInfo.Feature + "," + licInfo.Version + "," + encodedSignature + checkoutText;
        }

        public IPhysicalLicenseInfo GetPhysicalLicenseInfo(PhysicalLicenseKey key)
        {
            return _physicalFeatures[key];
        }

        /// <summary>
        /// Each reported option opt becomes feature "&lt;model&gt;-&lt;opt&gt;" with option code
        /// opt; for example, model "MDL" and opt "ABC" give "MDL-ABC". Rows already present for a
        /// key are kept.
        /// </summary>
        private void AddPhysicsReportedOptions(SortedDictionary<PhysicalLicenseKey, CustomerLicenseInfo> licenses)
        {
            if (_physicsLicenseCache == null)
            {
                _physicsLicenseCache = new PhysicsLicenseCache(m_modelNumber);
                AddPhysicalLicenseProvider(_physicsLicenseCache);
            }

            string[] opts = _physicsLicenseCache.GetOptionList();

            foreach (string opt in opts)
            {
                CustomerLicenseInfo info = new CustomerLicenseInfo(LicenseSourceEnum.Physics,
                                                m_modelNumber + "-" + opt, opt, "Enabled by module license");

                if (!licenses.ContainsKey(info.Key))
                    licenses.Add(info.Key, info);
            }
        }

        /// <summary>
        /// Adds a row for each hardware license a bundle authorizes, unless a row with that key
        /// exists. The option code is the text after the first dash, and the row uses the default
        /// version and hardware flag.
        /// </summary>
        private void AddBundleAuthorizedHwToCustomerLicenseInfo(bool includeModelBasedFeatures,
                                                SortedDictionary<PhysicalLicenseKey, CustomerLicenseInfo> licenses)
        {
            PhysicalLicenseKey[] authBy = m_bundleAuthorizedLicenseCache.GetValidAuthorizedAsHwLicenses(includeModelBasedFeatures);

            foreach (PhysicalLicenseKey key in authBy)
            {
                PhysicalLicenseKey licKey = new PhysicalLicenseKey(key);
                string feature = licKey.Feature.Trim();
                string ver = licKey.VersionText.Trim();

                if (!licenses.ContainsKey(key))
                {
                    string optionCode = null;
                    string[] chk = feature.Split(FeatureBaseFromOptionDelimiters, StringSplitOptions.RemoveEmptyEntries);
                    if (chk.Length > 1) optionCode = chk[1];

                    string enabledBy = CreateBundleAuthorizedHwLicenseEnabledBy(key);
                    CustomerLicenseInfo custInfo = new CustomerLicenseInfo(LicenseSourceEnum.Bundle,
                                                                            feature, optionCode, enabledBy);
                    licenses.Add(key, custInfo);
                }
            }
        }

        /// <summary>
        /// Like the hardware variant, but covers every bundle key that is bundle-valid and not
        /// licensed by ALP or a module. The row keeps the key's version, and IsHW is set when the
        /// text before the dash equals the model number, ignoring case.
        /// </summary>
        private void AddAllBundleAuthorizedLicToCustomerLicenseInfo(SortedDictionary<PhysicalLicenseKey, CustomerLicenseInfo> licenses)
        {
            PhysicalLicenseKey[] authBy = m_bundleAuthorizedLicenseCache.GetKeys();

            foreach (PhysicalLicenseKey key in authBy)
            {
                if (m_installedLicensesCache.IsLicensed(key, true) ||
                    m_modularSaLicenseCache.IsFeatureLicensed(key.ToString()) ||
                    !m_bundleAuthorizedLicenseCache.IsValid(key))
                    continue;

                PhysicalLicenseKey licKey = new PhysicalLicenseKey(key);
                string feature = licKey.Feature.Trim();
                string ver = licKey.VersionText.Trim();

                if (!licenses.ContainsKey(key))
                {
                    string optionCode = null;
                    string[] chk = feature.Split(FeatureBaseFromOptionDelimiters, StringSplitOptions.RemoveEmptyEntries);
                    if (chk.Length > 1) optionCode = chk[1];

                    bool modelNumberFeature = false;
                    if (chk.Length > 0) modelNumberFeature = chk[0].Equals(m_modelNumber, StringComparison.InvariantCultureIgnoreCase);
                                            
                    string enabledBy = CreateBundleAuthorizedLicenseEnabledBy(key);
                    CustomerLicenseInfo custInfo = new CustomerLicenseInfo(LicenseSourceEnum.Bundle,
                                                                            feature, optionCode, enabledBy, ver, isHw:modelNumberFeature);
                    licenses.Add(key, custInfo);
                }
            }
        }

        /// <summary>
        /// Returns "Enabled by " plus the authorizing license's text, or an empty string when
        /// nothing with a feature authorizes the key.
        /// </summary>
        private string CreateBundleAuthorizedLicenseEnabledBy(PhysicalLicenseKey key)
        {
            string enabledBy = string.Empty;

            IPhysicalLicense authBy = m_bundleAuthorizedLicenseCache.GetAuthorizedBy(key);
            if (authBy != null && !string.IsNullOrEmpty(authBy.Feature))
            {
                enabledBy = "Enabled by " + authBy;
            }

            return enabledBy;
        }

        /// <summary>
        /// Returns "Enabled by " plus the name the bundle cache reports for a hardware
        /// authorization, or an empty string.
        /// </summary>
        private string CreateBundleAuthorizedHwLicenseEnabledBy(PhysicalLicenseKey hwLicKey)
        {
            string enabledBy = string.Empty;

            string authBy = m_bundleAuthorizedLicenseCache.GetAuthorizedAsHwBy(hwLicKey);
            if (!string.IsNullOrEmpty(authBy))
            {
                enabledBy = "Enabled by " + authBy;
            }

            return enabledBy;
        }

        /// <summary>
        /// Each service key without a row becomes one, with enabled-by text, expiration and
        /// checkout state from the service cache.
        /// </summary>
        private void AddServiceEnabledToCustomerLicenses(SortedDictionary<PhysicalLicenseKey, CustomerLicenseInfo> licenses)
        {
            PhysicalLicenseKey[] serviceList = GetServiceList();

            if (serviceList != null)
            {
                foreach (PhysicalLicenseKey key in serviceList)
                {
                    if (!licenses.ContainsKey(key))
                    {
                        bool isHwOption = false;
                        string[] optCk = key.Feature.Split(FeatureBaseFromOptionDelimiters, StringSplitOptions.RemoveEmptyEntries);
                        // Here hardware means that the text before the dash contains the model
                        // number, a looser test than the equality used for bundle rows.
                        if (optCk.Length != 0) isHwOption = optCk[0].Contains(m_modelNumber);

                        string optionCode = string.Empty;
                        if (optCk.Length > 1) optionCode = optCk[1];

                        string enabledBy = m_serviceEnabledLicenseCache.GetEnabledBy(key);
                        // Expiration is formatted as lower-case "dd-MMM-yyyy" in the current
                        // culture.
                        string expDate = m_serviceEnabledLicenseCache.GetExpirationDate(key).ToString("dd-MMM-yyyy").ToLowerInvariant();
                        PhysLicCheckoutState state = m_serviceEnabledLicenseCache.GetCheckoutState(key);

                        CustomerLicenseInfo custInfo = new CustomerLicenseInfo(LicenseSourceEnum.Service,
                                                            key.Feature, optionCode, enabledBy, key.VersionText, expDate, isHwOption, state);
                        licenses.Add(key, custInfo);
                    }
                }
            }
        }

        #region PhysicalLicense RetrieveLicenseInfo

        /// <summary>
        /// Builds signature text for a license row. A wildcard key returns bundle text when neither
        /// ALP nor a module licenses it, module text when a module does, and otherwise is resolved
        /// to the installed ALP version. For AUS the result is empty unless installed, and the key
        /// is forced to the installed AUS version. Specific keys follow the wildcard rules without
        /// resolving. The result is cached per key.
        /// </summary>
        private string RetrieveLicenseInfo(PhysicalLicenseKey key)
        {
            if (key.MatchAnyVersion)
            {
                if (!m_installedLicensesCache.IsLicensed(key, true) &&
                    !m_modularSaLicenseCache.IsFeatureLicensed(key.Feature, key.VersionText))
                {
                    return CreateBundleAuthorizedHwLicenseEnabledBy(key);
                }
                else if (m_modularSaLicenseCache.IsFeatureLicensed(key.Feature, key.VersionText))
                {
                    return m_modularSaLicenseCache.GetEnabledByText(key.Feature);
                }

                string ver = m_installedLicensesCache.GetLicense(key.Feature).Version;
                key = new PhysicalLicenseKey(key.Feature, ver);
            }
            else if (key.Feature.Equals(InstalledLicensesCache.AusLicenseFeature, StringComparison.CurrentCultureIgnoreCase))
            {
                // AUS feature
                if (!m_installedLicensesCache.IsLicensed(key, true))
                {
                    return "";
                }

                InstalledLicense license = m_installedLicensesCache.GetLicense(InstalledLicensesCache.AusLicenseFeature);
                if (key.VersionText != license.Version)
                {
                    // Not configured for installed version, so force it to correct version number #
                    key = new PhysicalLicenseKey(InstalledLicensesCache.AusLicenseFeature, license.Version);
                }
            }
            else
            {
                if (!m_installedLicensesCache.IsLicensed(key, true) &&
                    !m_modularSaLicenseCache.IsFeatureLicensed(key.Feature, key.VersionText))
                {
                    return CreateBundleAuthorizedHwLicenseEnabledBy(key);
                }
                else if (m_modularSaLicenseCache.IsFeatureLicensed(key.Feature, key.VersionText))
                {
                    return m_modularSaLicenseCache.GetEnabledByText(key.Feature);
                    }
            }

            // A non-empty cached string is returned without rebuilding it.
            string info = m_installedLicensesCache.GetInfoString(key);
            if (info != string.Empty)
                return info;

            InstalledLicense license2 = m_installedLicensesCache.GetLicense(key);
            if (null != license2)
            {
                AgilentLicense licToCheck = license2.License;

                // An expiration equal to DateTime.MaxValue means the license never expires.
                bool expirationExists = licToCheck.ExpirationDateAsDateTime < DateTime.MaxValue;
                string signature = licToCheck.Signature.Replace(" ", "");
                // Node-locked output is "SIG" or "SIG,EXP". Transportable output is
                // "SIG,EXP,SN=n", or "SIG,,SN=n" without expiry, with "SN=0" when the serial is
                // blank. The empty field keeps the serial in third position.
                if (!licToCheck.Transportable)
                {
                    // This will create a string that looks like "<signature>" or "<signature>, <exp date>"
                    if (expirationExists)
                    {
                        info = signature + "," + licToCheck.ExpirationDate;
                    }
                    else
                    {
                        info = signature;
                    }
                }
                else
                {
                    string serialNum = licToCheck.SerialNumber;
                    if (string.IsNullOrWhiteSpace(serialNum))
                        serialNum = "SN=0";
                    else
                        serialNum = "SN=" + serialNum;
                    // This will create a string that looks like "<signature>, <serialNumber>" or
                    // "<signature>, <exp date>, <serialNumber>"
                    if (expirationExists)
                    {
                        info = signature + "," + licToCheck.ExpirationDate + "," + serialNum;
                    }
                    else
                    {
                        info = signature + ",," + serialNum;
                    }
                }
            }

            // The text is cached even when no license was found and it is empty; the empty string
            // is never served from the cache because of the check above.
            m_installedLicensesCache.SetInfoString(key, info);
            return info;
        }

        private static string GetFileAccessInfo(string filename)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(filename);
            sb.Append("Attributes: ");
            try
            {
                FileAttributes fa = File.GetAttributes(filename);
                sb.AppendLine(fa.ToString());
            }
            catch (Exception ex)
            {
                sb.AppendLine(string.Format("[{0}: {1}]", ex.GetType().Name, ex.Message));
            }

            sb.Append("Create Time: ");
            try
            {
                DateTime ctime = File.GetCreationTime(filename);
                sb.AppendFormat("{0} {1}", ctime.ToShortDateString(), ctime.ToShortTimeString());
                sb.AppendLine();
            }
            catch (Exception ex)
            {
                sb.AppendLine(string.Format("[{0}: {1}]", ex.GetType().Name, ex.Message));
            }

            sb.Append("Last Write: ");
            try
            {
                DateTime ltime = File.GetLastWriteTime(filename);
                sb.AppendFormat("{0} {1}", ltime.ToShortDateString(), ltime.ToShortTimeString());
                sb.AppendLine();
            }
            catch (Exception ex)
            {
                sb.AppendLine(string.Format("[{0}: {1}]", ex.GetType().Name, ex.Message));
            }

            sb.AppendLine("Access Rules: ");
            try
            {
                System.Security.AccessControl.AuthorizationRuleCollection arc =
                                    File.GetAccessControl(filename).GetAccessRules(true, true,
                                                    typeof(System.Security.Principal.NTAccount));

                foreach (System.Security.AccessControl.FileSystemAccessRule fsr in arc)
                {
                    sb.AppendFormat("  {0}: {1}", fsr.IdentityReference.Value, fsr.FileSystemRights);
                    sb.AppendLine();
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine(string.Format("[{0}: {1}]", ex.GetType().Name, ex.Message));
            }

            return sb.ToString();
        }

        private static bool WaitForFileSync(string filename)
        {
            bool exists = File.Exists(filename);

            if (!exists)
            {
                var diagRuntimeData = InstrumentServiceProvider.GetService<Agilent.SA.InstInterfaces.IDiagRuntimeData>();

                if (diagRuntimeData != null)
                {
                    diagRuntimeData.AddCodeMarkerIf(TraceLevel.Verbose,
                                        Agilent.SA.InstInterfaces.DiagRuntimeCategory.Info,
                                        "WaitForFileSync() waiting for ALS directory sync...", filename);
                }

                DateTime startTime = DateTime.Now;
                TimeSpan elapsedTime;
                do
                {
                    System.Threading.Thread.Sleep(250);

                    exists = File.Exists(filename);

                    elapsedTime = DateTime.Now - startTime;

                } while (!exists && elapsedTime.TotalMinutes < 5);

                if (diagRuntimeData != null)
                {
                    if (!exists)
                    {
                        diagRuntimeData.AddElapsedMsIf(TraceLevel.Error,
                                                Agilent.SA.InstInterfaces.DiagRuntimeCategory.Info,
                                                "WaitForFileSync() wait for ALS directory sync timedout",
                                                filename, elapsedTime.TotalMilliseconds);
                    }
                    else
                    {
                        diagRuntimeData.AddElapsedMsIf(TraceLevel.Verbose,
                                                Agilent.SA.InstInterfaces.DiagRuntimeCategory.Info,
                                                "WaitForFileSync() wait for ALS directory sync succeeded",
                                                filename, elapsedTime.TotalMilliseconds);
                    }
                }
            }

            return exists;
        }

        private string GetLicenseKey(string[] properties)
        {
            if (properties == null)
            {
                return null;
            }

            string result = "";
            for (int i = 0; i < properties.Length; i++)
            {
                if (properties[i].StartsWith("SIGN=\""))
                {
                    result = RetrieveSignature(properties, i);
                    break;
                }
                if (properties[i].StartsWith("SIGN="))
                {
                    result = properties[i].Substring("SIGN=".Length);
                    break;
                }
            }
            return result;
        }

        private string RetrieveSignature(string[] properties, int initialIndex)
        {
            char[] junk = new char[] { '\n', '\\', '\t', '\r' };
            if (properties == null)
            {
                return null;
            }

            bool firstLine = false;
            StringBuilder sb = new StringBuilder(256);
            for (int i = initialIndex; i < properties.Length; i++)
            {
                char[] chars = properties[i].ToCharArray();
                int startIndex = 0;
                int endIndex;
                if (!firstLine)
                {
                    int doubleQuoteIndex = properties[i].IndexOf('"');
                    if (doubleQuoteIndex >= 0)
                    {
                        firstLine = true;
                        startIndex = doubleQuoteIndex + 1;
                    }
                }

                // First chop off the double-quote at the end
                endIndex = chars.Length - 1;
                for (int c = startIndex; c < chars.Length; c++)
                {
                    // Watch out for escaped double-quotes
                    if (chars[c] == '\\' && c != chars.Length - 1)
                    {
                        if (chars[c + 1] == '\"')
                        {
                            // Skip next
                            c++;
                            continue;
                        }
                        else
                        {
                            // Just a normal backslash?  This doesn't actually happen
                            continue;
                        }
                    }
                    // If we got this far, we didn't skip forward...
                    if (chars[c] == '\"' && firstLine)
                    {
                        endIndex = c - 1;
                    }
                }

                string partialSig = new string(chars, startIndex, endIndex - startIndex + 1);
                sb.Append(partialSig);
            }
            return sb.ToString().Trim(junk);
        }

        /// <summary>
        /// Uses the configured host id when the configuration is loaded, otherwise
        /// "&lt;model&gt;,&lt;serial&gt;" from system info. InstallLicenseFile writes this text
        /// after "HOSTID=VDH=".
        /// </summary>
        public string GetHostId()
        {
            string hostId = null;

            if (xSAConfiguration.IsLoaded)
            {
                hostId = xSAConfiguration.Instance.HostId;
            }
            else
            {
                string model = Agilent.SA.SystemApplication.SystemInfo.ModelNumber;
                string ser = Agilent.SA.SystemApplication.SystemInfo.SerialNumber;

                hostId = model + "," + ser;
            }

            return hostId;
        }

        #endregion PhysicalLicense RetrieveLicenseInfo

        /// <summary>
        /// Startup counts as complete only when all four caches exist, the container form and SCPI
        /// server are registered, and the server's ApplicationsReady handle is already signalled.
        /// For a non-standalone instrument with initialized secure storage, the alignment service
        /// must also report its initialization complete.
        /// </summary>
        private bool IsStartupComplete
        {
            get
            {
                if (m_installedLicensesCache == null) return false;

                if (m_bundleAuthorizedLicenseCache == null) return false;

                if (m_serviceEnabledLicenseCache == null) return false;

                if (m_modularSaLicenseCache == null) return false;

                IContainerForm cf = InstrumentServiceProvider.GetService<IContainerForm>();
                if (cf == null)
                    return false;

                IScpiServer scpiSvr = InstrumentServiceProvider.GetService<IScpiServer>();
                // WaitOne(0) only samples the handle; it never blocks.
                if (scpiSvr == null || !scpiSvr.ApplicationsReady.WaitOne(0))
                    return false;

                if (!SystemApplication.SystemInfo.IsStandaloneApp)
                {
                    if (SystemApplication.SystemInfo.IsSecureStorageInitialized)
                    {
                        IAlignmentService aligSvc = InstrumentServiceProvider.GetService<IAlignmentService>();
                        if (aligSvc == null || !aligSvc.InitializationComplete)
                            return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Before startup completes, the event is queued and true is returned so the caller skips
        /// its own work. Hardware option changes are also published as warnings rather than
        /// exceptions. The entry that makes the queue non-empty starts one thread-pool worker;
        /// later entries join the same queue.
        /// </summary>
        private bool DelayAlpEntryProcessing(DelayedAlpEventType eventType, AgilentLicense license)
        {
            if (!IsStartupComplete)
            {
                if (m_debug.TraceInfo)
                {
                    string txt = string.Format("Delayed processing of license event: type={0}, feature={1}, version={2}",
                                                    eventType, license.Feature, license.Version);
                    Trace.WriteLine(txt, LicenseHandler.m_debug.DisplayName);
                }

                // Do not publish in-process errors or it will cause a dialog to be displayed which prevents app loading
                if (IsHardwareOption(license.Feature))
                {
                    string txt = string.Format("HW Option change during startup: change type={0}, HW option={1}", eventType, license.Feature);
                    MessageLogger.Instance.PublishData(txt, EventLogEntryType.Warning);
                    Trace.WriteLine(txt, LicenseHandler.m_debug.DisplayName);
                }

                lock (m_delayedAlpEvents)
                {
                    m_delayedAlpEvents.Add(new DelayedAlpEventEntry(eventType, license));
                    // A count of 1 right after adding means this entry made the queue non-empty.
                    // No worker is started once the handler is disposed.
                    if (!m_disposed && m_delayedAlpEvents.Count == 1)
                    {
                        // first entry, start thread to process them
                        Trace.WriteLineIf(LicenseHandler.m_debug.TraceVerbose,
                                "Queueing ProcessDelayedAlpEvents() for later execution",
                                LicenseHandler.m_debug.DisplayName);

                        ThreadPool.QueueUserWorkItem(ProcessDelayedAlpEvents);
                    }
                }
                return true; // delaying occurred
            }

            return false; // no delay
        }

        private class DelayedAlpEventEntry
        {
            public DelayedAlpEventEntry(DelayedAlpEventType eventType, AgilentLicense changedLicense)
            {
                m_eventType = eventType;
                m_changedLicense = changedLicense;
            }

            public DelayedAlpEventType EventType { get { return m_eventType; } }
            public AgilentLicense ChangedLicense { get { return m_changedLicense; } }

            public override string ToString()
            {
                return string.Format("{0} - {1}", m_changedLicense, m_eventType);
            }

            private DelayedAlpEventType m_eventType;
            private AgilentLicense m_changedLicense;
        }

        private enum DelayedAlpEventType
        {
            Installed,
            Removed,
            Expired
        }

        /// <summary>
        /// Polls every 500 ms until startup completes or the handler is disposed, then replays the
        /// events in arrival order. Dispose stops both the waiting and the replay.
        /// </summary>
        private void ProcessDelayedAlpEvents(object state)
        {
            while (!IsStartupComplete && !m_disposed)
            {
                // wait for startup to complete
                Thread.Sleep(500);
            }

            Trace.WriteLineIf(LicenseHandler.m_debug.TraceInfo,
                "Processing delayed license events, starting ...",
                LicenseHandler.m_debug.DisplayName);

            while (!m_disposed && m_delayedAlpEvents.Count > 0)
            {
                DelayedAlpEventEntry entry;

                lock (m_delayedAlpEvents)
                {
                    entry = m_delayedAlpEvents[0];
                    m_delayedAlpEvents.RemoveAt(0);
                }

                // The replay calls the public handlers again. Startup is now complete, so
                // DelayAlpEntryProcessing returns false and they process the event normally.
                switch (entry.EventType)
                {
                    case DelayedAlpEventType.Expired:
                        OnLicenseExpired(entry.ChangedLicense);
                        break;
                    case DelayedAlpEventType.Installed:
                        OnLicenseInstalled(entry.ChangedLicense);
                        break;
                    case DelayedAlpEventType.Removed:
                        OnLicenseRemoved(entry.ChangedLicense);
                        break;
                }
            }

            Trace.WriteLineIf(LicenseHandler.m_debug.TraceInfo,
                "Processing delayed license events complete",
                LicenseHandler.m_debug.DisplayName);
        }

        /// <summary>
        /// Reports whether AgilentLicenseProvider.Init succeeded during construction.
        /// </summary>
        public bool ConnectedToLicenseService { get { return m_alpInitialized; } }

        /// <summary>
        /// Writes the text as ASCII to a new file in the ALP license folder, named by a fresh GUID
        /// with the ".lic" extension. FileMode.CreateNew throws if that path exists. Any exception
        /// reaches the caller; otherwise the result is true.
        /// </summary>
        public bool InstallLicenseFile(string data)
        {
            byte[] b = new ASCIIEncoding().GetBytes(data);
            string path = AgilentLicenseProvider.LicensePath + @"\" + Guid.NewGuid().ToString() + LicenseFileExtensionString;
            FileStream fs = new FileStream(path, FileMode.CreateNew);
            fs.Write(b, 0, b.Length);
            fs.Close();
            return true;
        }

        /// <summary>
        /// Builds a license file from an option and a property string
        /// "signature[,expiration[,serial]]"; fields beyond the third are ignored. The expiration
        /// is parsed and rewritten as lower-case "dd-MMM-yyyy" under en-US, and the original
        /// culture is restored in finally. Without a serial the host id is "VDH=&lt;hostId&gt;";
        /// with one it is "VDH=T&lt;hostId&gt;", followed by the serial unless it is "sn=0".
        /// </summary>
        public bool InstallLicenseFile(string option, string property)
        {
            // parse featureValue & formatted properties into
            // license file
            string featName = "";
            string ver = "";
            string signature = "";
            string sn = "";
            string exp = PermanentTag;

            // Force properties like exp date to generated with "en-US" culture ordering --Dec 15th, 2010--
            // so that ALP doesn't reject its interpretation of the period of the date we are providing --Jan 7th, 2011--
            CultureInfo cultureOrig = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

            // The option is parsed with promotion, so a parked definition for it becomes a live
            // license before the file is written.
            PhysicalLicenseKey key = ParseOption(option, true);
            featName = key.Feature;
            ver = key.VersionText;

            // Example: "SIG" sets only the signature, "SIG,date" adds a parsed expiration, and
            // "SIG,date,SN=5" also keeps "SN=5" as a separate field.
            string[] parts = property.Split(',');
            if (parts.Length == 1)
            {
                signature = parts[0].Trim();
            }
            else if (parts.Length == 2)
            {
                signature = parts[0].Trim();
                exp = Convert.ToDateTime(parts[1].Trim()).ToString("dd-MMM-yyyy").ToLower();
            }
            else
            {
                signature = parts[0].Trim();
                exp = Convert.ToDateTime(parts[1].Trim()).ToString("dd-MMM-yyyy").ToLower();
                sn = parts[2].Trim();
            }
            string hostID = GetHostId();

            // float required to be in a file...nodelocked as well

            List<string> featureLines = new List<string>();
            AddFeatureField(featureLines, "FEATURE " + featName);
            AddFeatureField(featureLines, "agilent");
            AddFeatureField(featureLines, ver);
            AddFeatureField(featureLines, exp);
            AddFeatureField(featureLines, "uncounted");
            // Without a serial the permanent host-id form is written; any serial switches to the
            // "T" form.
            if (string.IsNullOrEmpty(sn))
            {
                AddFeatureField(featureLines, "HOSTID=VDH=" + hostID);
            }
            else
            {
                if (sn.ToLower().Equals("sn=0"))
                {
                    AddFeatureField(featureLines, "HOSTID=VDH=T" + hostID);
                }
                else
                {
                    AddFeatureField(featureLines, "HOSTID=VDH=T" + hostID);
                    AddFeatureField(featureLines, sn);
                }
            }
            AddFeatureField(featureLines, "TS_OK");
            AddFeatureSignField(featureLines, signature);

            // Wrapped lines are joined with the continuation string. For example, lines L1 and L2
            // become L1, then " \", a newline, a tab, then L2.
            StringBuilder results = new StringBuilder();
            for (int i = 0; i < featureLines.Count; i++)
            {
                if (i > 0) results.Append(LicenseFile_LineContinuationString);
                results.Append(featureLines[i]);
            }

            try
            {
                bool result = InstallLicenseFile(results.ToString());

                if (m_debug.TraceInfo)
                {
                    string txt = string.Format(
                        "Install of feature='{0}', version='{1} returned {2}", featName, ver, result);
                    Trace.WriteLine(txt, LicenseHandler.m_debug.DisplayName);
                }

                return result;
            }
            catch (Exception ex)
            {
                MessageLogger.Instance.PublishException("InstallLicenseFile", ex);
                return false;
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = cultureOrig;
            }
        }

        /// <summary>
        /// Appends a trimmed field to the last line with one space, or begins a new line when the
        /// last line plus the field would exceed 60 characters. Example: a 55-character line plus a
        /// 6-character field is 61 &gt; 60, so the field starts a new line; a 5-character field is
        /// appended and the line reaches 61 characters.
        /// </summary>
        private void AddFeatureField(List<string> featureLines, string field)
        {
            field = field.Trim();

            string lastLine = string.Empty;
            if (featureLines.Count > 0)
            {
                lastLine = featureLines[featureLines.Count - 1];
                featureLines.RemoveAt(featureLines.Count - 1);
            }

            if ((lastLine.Length + field.Length) > LicenseFile_AddContinuationLineLength)
            {
                featureLines.Add(lastLine);
                lastLine = string.Empty;
            }

            if (string.IsNullOrEmpty(lastLine)) lastLine = field; else lastLine = lastLine + " " + field;

            featureLines.Add(lastLine);
        }

        /// <summary>
        /// Removes spaces and cuts the signature into 4-character groups, each passed to
        /// AddFeatureField. Example: "ABCDEFGHIJ" gives groups ABCD, EFGH and IJ, written as
        /// SIGN="ABCD EFGH IJ" across wrapped lines.
        /// </summary>
        private void AddFeatureSignField(List<string> featureLines, string sign)
        {
            List<string> sigParts = new List<string>();

            sign = sign.Trim().Replace(" ", "");

            while (sign.Length > 4)
            {
                sigParts.Add(sign.Substring(0, 4));
                sign = sign.Substring(4);
            }
            if (!string.IsNullOrEmpty(sign)) sigParts.Add(sign);

            for (int i = 0; i < sigParts.Count; i++)
            {
                if (i == 0)
                {
                    AddFeatureField(featureLines, "SIGN=\"" + sigParts[i]);
                }
                else if (i == (sigParts.Count - 1))
                {
                    AddFeatureField(featureLines, sigParts[i] + "\"");
                }
                else
                {
                    AddFeatureField(featureLines, sigParts[i]);
                }
            }
        }

        private const string LicenseFileExtensionString = ".lic";

        /// <summary>
        /// Maps a key to "&lt;license path&gt;\&lt;feature&gt; &lt;version&gt;.lic"; for example,
        /// key ABC:1.000 gives "ABC 1.000.lic".
        /// </summary>
        private static string DiskName(PhysicalLicenseKey key)
        {
            return AgilentLicenseProvider.LicensePath + @"\" + key.Feature + @" " + key.VersionText + LicenseFileExtensionString;
        }

        /// <summary>
        /// True only when the normalized path lies directly in the license folder. No separator may
        /// follow the folder prefix, so subfolders and ".." paths that resolve elsewhere return
        /// false. The prefix comparison ignores case.
        /// </summary>
        private static bool IsInLicenseFolder(string path)
        {
            string folder = Path.GetFullPath(AgilentLicenseProvider.LicensePath + @"\");
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(folder, StringComparison.OrdinalIgnoreCase) &&
                   fullPath.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, folder.Length) < 0;
        }

        /// <summary>
        /// Makes up to three attempts, 500 ms apart after each IOException, and returns the result
        /// of the last attempt. Other exception types reach the caller. File.Delete does not throw
        /// for a missing file in an existing folder, so that case counts as success.
        /// </summary>
        private static bool DeleteFile(string path)
        {
            bool result = true;
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    File.Delete(path);
                    result = true;
                }
                catch (IOException ioe)
                {
                    MessageLogger.Instance.PublishException("Delete File", ioe);
                    Thread.Sleep(500);
                    result = false;
                    continue;
                }
                break;
            }
            return result;
        }

        /// <summary>
        /// The file is deleted only when its computed path passes IsInLicenseFolder. All exceptions
        /// are published and reported as false.
        /// </summary>
        public bool RemoveLicenseFile(PhysicalLicenseKey key)
        {
            try
            {
                string path = DiskName(key);
                bool result = IsInLicenseFolder(path) && DeleteFile(path);

                if (m_debug.TraceInfo)
                {
                    string txt = string.Format("Delete of {0} returned {1}", key, result);
                    Trace.WriteLine(txt, LicenseHandler.m_debug.DisplayName);
                }
                return result;
            }
            catch (Exception ex)
            {
                MessageLogger.Instance.PublishException("RemoveLicenseFile", ex);
                return false;
            }
        }

        /// <summary>
        /// Parses without promotion, so a missing or "*" version resolves to the latest known
        /// version before the file name is built.
        /// </summary>
        public bool RemoveLicenseFile(string option)
        {
            PhysicalLicenseKey key = ParseOption(option, false);
            bool result = false;
            try
            {
                result = RemoveLicenseFile(key);
            }
            catch (Exception ex)
            {
                MessageLogger.Instance.PublishException("RemoveLicenseFile", ex);
                return false;
            }
            return result;
        }

        /// <summary>
        /// Returns "feature,version,&lt;signature text&gt;", with the signature text built or
        /// cached by RetrieveLicenseInfo.
        /// </summary>
        public string GetPhysicalLicenseInfo(string option)
        {
            PhysicalLicenseKey key = ParseOption(option, false);
            string result = key.Feature + ',' + key.VersionText + ',' + RetrieveLicenseInfo(key);
            return result;
        }

        /// <summary>
        /// Returns "feature,version,&lt;LicenseKey&gt;" when a license exists for the parsed key
        /// and is not Invalid; otherwise an empty string.
        /// </summary>
        public string GetDiagPhysicalLicenseInfo(string option)
        {
            PhysicalLicenseKey key = ParseOption(option, false);
            IPhysicalLicenseInfo licenseInfo = GetPhysicalLicenseInfo(key);
            string info;
            if (null != licenseInfo && licenseInfo.State != PhysicalLicenseState.Invalid)
            {
                info = key.Feature + ',' + key.VersionText + ',' + licenseInfo.LicenseKey;
            }
            else
            {
                info = "";
            }

            return info;
        }

        /// <summary>
        /// Records a diagnostic enable for the parsed key. A physical license with that key, if
        /// any, is marked ValidNonFloat with the fixed key text sn and the diagnostic entry's
        /// expiration, then notified. Creating the entry runs under en-US.
        /// </summary>
        public void InstallDiagLicenseFile(string option)
        {
            string featName = "";
            string ver = "";
            string sn = "000000000000";

            // Force properties like exp date to generated with "en-US" culture ordering --Dec 15th, 2010--
            // so that ALP doesn't reject its interpretation of the period of the date we are providing --Jan 7th, 2011--
            CultureInfo cultureOrig = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

            PhysicalLicenseKey key = ParseOption(option, true);
            featName = key.Feature;
            ver = key.VersionText;
            ServiceEnabledLicenseInfo license = new ServiceEnabledLicenseInfo(featName, ver, null);
            Thread.CurrentThread.CurrentCulture = cultureOrig;

            // Dictionary.Add throws ArgumentException when the key is already recorded;
            // HandleDiagLicenseFile removes dependent entries before calling here.
            m_diagLicenses.Add(key, license);

            IPhysicalLicense physLicense = _physicalFeatures.Contains(key) ? _physicalFeatures[key] : null;
            if (physLicense != null)
            {
                physLicense.ExpirationDate = license.ExpirationDate.ToString();
                physLicense.LicenseKey = sn;
                physLicense.State = PhysicalLicenseState.ValidNonFloat;
                physLicense.Notify();
            }
        }

        /// <summary>
        /// Forgets the diagnostic entry if present, and marks any physical license for the key
        /// Invalid with an Invalidated notification.
        /// </summary>
        public void RemoveDiagLicenseFile(string option)
        {
            PhysicalLicenseKey key = ParseOption(option, false);

            // if two are installed for same featureValue; not handled properly earlier...
            if (m_diagLicenses.ContainsKey(key))
                m_diagLicenses.Remove(key);

            IPhysicalLicense physLicense = _physicalFeatures.Contains(key) ? _physicalFeatures[key] : null;
            if (physLicense != null)
            {
                physLicense.State = PhysicalLicenseState.Invalid;
                physLicense.Notify(PhysicalLicenseEventType.Invalidated);
            }
        }

        /// <summary>
        /// flag true: any logical license that depends on a physical license with the same feature
        /// has all of its currently valid dependent licenses invalidated and their diagnostic
        /// entries dropped; the option is then installed. flag false: the option is only removed.
        /// The dependency scan runs under _logicalLicenseState.
        /// </summary>
        public void HandleDiagLicenseFile(string option, bool flag)
        {
            if (flag == true)
            {
                PhysicalLicenseKey key = ParseOption(option, true);

                // if it match any LogicalLicense binding physical license entry
                // should be removed.
                lock (_logicalLicenseState)
                {
                    foreach (ILogicalLicense logLicense in _logicalFeatures.Values)
                    {
                        bool fount = false;
                        SortedSet<PhysicalLicenseKey> dependantLicenses = logLicense.DependentLicenses;
                        foreach (PhysicalLicenseKey depLicKey in dependantLicenses)
                        {
                            IPhysicalLicense depLic = _physicalFeatures.Contains(depLicKey) ? _physicalFeatures[depLicKey] : null;
                            if (depLic == null)
                                continue;

                            if (key.Feature.Equals(depLic.Feature))
                            {
                                fount = true;
                                break;
                            }
                        }
                        if (fount)
                        {
                            // remove all of its physical licenses
                            foreach (PhysicalLicenseKey depLicKey in dependantLicenses)
                            {
                                IPhysicalLicense depLic = _physicalFeatures.Contains(depLicKey) ? _physicalFeatures[depLicKey] : null;
                                if (depLic != null && depLic.State == PhysicalLicenseState.ValidNonFloat)
                                {
                                    PhysicalLicenseKey depKey = depLic.Key;
                                    if (m_diagLicenses.ContainsKey(depKey))
                                        m_diagLicenses.Remove(depKey);

                                    depLic.State = PhysicalLicenseState.Invalid;
                                    depLic.Notify(PhysicalLicenseEventType.Invalidated);
                                }
                            }
                        }
                    }
                }

                InstallDiagLicenseFile(option);
            }
            else
            {
                RemoveDiagLicenseFile(option);
            }
        }

        /// <summary>
        /// Comma-separated feature names: installed rows and physics options first, then diagnostic
        /// features. The two lists are not de-duplicated against each other.
        /// </summary>
        public string GetDiagLicenseFeatureList()
        {
            StringBuilder list = new StringBuilder();

            SortedDictionary<PhysicalLicenseKey, CustomerLicenseInfo> installedLicenses
                                    = GetInstalledCustomerLicenseInfo();

            AddPhysicsReportedOptions(installedLicenses);

            int numAlp = installedLicenses.Count;

            foreach (KeyValuePair<PhysicalLicenseKey, CustomerLicenseInfo> alpPair in installedLicenses)
            {
                CustomerLicenseInfo info = alpPair.Value;
                PhysicalLicenseKey key = alpPair.Key;
                string feature = info.Feature.Trim();

                if (list.Length > 0) list.Append(",");
                list.Append(feature);
            }
            foreach (ServiceEnabledLicenseInfo info in m_diagLicenses.Values)
            {
                string feature = info.Feature.Trim();
                if (list.Length > 0) list.Append(",");
                list.Append(feature);
            }

            return list.ToString();
        }

        /// <summary>
        /// The widest report: installed rows, physics options, every bundle-valid license and every
        /// service enable, each formatted by CreateLicenseInfoLine.
        /// </summary>
        public string[] GetInstalledDiagPhysicalLicenseList()
        {
            SortedDictionary<PhysicalLicenseKey, CustomerLicenseInfo> installedLicenses
                                    = GetInstalledCustomerLicenseInfo();

            AddPhysicsReportedOptions(installedLicenses);
            AddAllBundleAuthorizedLicToCustomerLicenseInfo(installedLicenses);
            AddServiceEnabledToCustomerLicenses(installedLicenses);

            List<string> list = new List<string>();

            foreach (CustomerLicenseInfo licInfo in installedLicenses.Values)
            {
                list.Add(CreateLicenseInfoLine(licInfo));
            }

            return list.ToArray();
        }

        /// <summary>
        /// Collects distinct hardware option codes from installed, physics, bundle-hardware and
        /// service rows. A row is skipped when its code is empty, IsHW is false, the code was
        /// already seen, or it is longer than three characters. Example: codes "ABC", "ABCD" and
        /// "ABC" again give "ABC".
        /// </summary>
        public string GetHardwareOptionList(bool includeModelBasedOptions)
        {
            if (!m_hwPhysicalLicenseFactoryInvoked)
                LoadHwPhysicalLicensesViaFactory();

            Dictionary<string, string> optionCodeList = new Dictionary<string, string>();

            SortedDictionary<PhysicalLicenseKey, CustomerLicenseInfo> installedLicenses
                                    = GetInstalledCustomerLicenseInfo();

            AddPhysicsReportedOptions(installedLicenses);
            AddBundleAuthorizedHwToCustomerLicenseInfo(includeModelBasedOptions, installedLicenses);
            AddServiceEnabledToCustomerLicenses(installedLicenses);

            StringBuilder opts = new StringBuilder();

            foreach (CustomerLicenseInfo option in installedLicenses.Values)
            {
                if (string.IsNullOrEmpty(option.OptionCode))
                {
                    continue;
                }
                // filter out any odd stuff here if it happens
                if (!option.IsHW)
                {
                    continue;
                }
                if (optionCodeList.ContainsKey(option.OptionCode))
                {
                    continue;
                }
                else if (option.OptionCode.Length > 3)
                {
                    continue;
                }
                else
                {
                    optionCodeList.Add(option.OptionCode, option.OptionCode);

                    if (opts.Length > 0) opts.Append(',');
                    opts.Append(option.OptionCode);
                }
            }
            return opts.ToString();
        }

        #region Quested support routines

        public string GetModelNumber()
        {
            return m_modelNumber;
        }

        public bool ModelNumberIsValid { get { return m_modelNumberValidated; } }

        public string FwVersion
        {
            get
            {
                return SystemApplication.SystemInfo.FirmwareLevel;
            }
        }

        #endregion

        public string GetDescription(string feature)
        {
            if (m_licenseDictionary == null)
                return null;

            return m_licenseDictionary.GetDescription(feature);
        }

        /// <summary>
        /// A case-sensitive substring test: any feature containing the model number anywhere
        /// counts, e.g. "MDL-ABC" for model "MDL".
        /// </summary>
        public bool IsHardwareOption(string feature)
        {
            if (feature.IndexOf(m_modelNumber) < 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Reflection loading of the named assemblies. Per-assembly failures are already published
        /// inside; anything else is published and rethrown.
        /// </summary>
        public void LoadPhysicalLicenses(string[] nameList)
        {
            try
            {
                LoadAndCreatePhysicalLicenses(nameList);
            }
            catch (Exception ex)
            {
                MessageLogger.Instance.PublishException("LoadHwPhysicalLicenses", ex);
                throw;
            }
        }

        // appScpiName - for diag purpose, the name the app registered with the application container
        //  e.g. "NWA", "SA", etc. (what application am I in?)
        // asmName - the full name of the license factory dll's assembly.
        // appPath - when not null, the directory whose Licenses folder holds the factory dll.
        public void LoadPhysicalLicenses(string appScpiName, string asmName, StringCollection factories, string appPath = null)
        {
            // Tries every factory name even after one succeeds; anyLoaded is true if any of them
            // loaded. Model validation is requested while the model is unvalidated. When nothing
            // loads, a debug line is written unless the application is "BASIC". All exceptions are
            // published and not rethrown.
            try
            {
                bool anyLoaded = false;
                if (factories != null && factories.Count > 0)
                {
                    // if any are successful...
                    foreach (string f in factories)
                    {
                        anyLoaded |= LoadPhysicalLicensesViaFactory(asmName, f, !m_modelNumberValidated, appPath);
                    }
                }
                if (!anyLoaded)
                {
                    if (!appScpiName.Equals("BASIC", StringComparison.InvariantCultureIgnoreCase))
                    {
                        Debug.WriteLine(string.Format(
                                "LoadPhysicalLicenses({0}, '{1}', {2}, {3}) no factory found",
                                    string.IsNullOrEmpty(appScpiName) ? "<null>" : appScpiName,
                                    asmName,
                                    factories == null ? "<null>" : factories.Count.ToString(),
                                    appPath == null ? "<null>" : appPath));
                    }
                }
            }
            catch (Exception ex)
            {
                MessageLogger.Instance.PublishException("LoadPhysicalLicenses", ex);
            }
        }

        /// <summary>
        /// Calls Initialize again on every loaded logical license in feature order.
        /// </summary>
        public void InitializeLogicalLicenses()
        {
            foreach (ILogicalLicense logicalLicense in _logicalFeatures.Values)
            {
                logicalLicense.Initialize();
            }
        }

        public void InitializeLogicalLicenses(ILogicalLicense licenseIn)
        {
            licenseIn.Initialize();
        }
        #endregion Extended Interface
        #endregion HwPhysicalLicense & Factory

        #region Service Licenses

        public uint GetServiceChallengeCode()
        {
            return m_serviceEnabledLicenseCache.GenerateChallengeCode();
        }

        /// <summary>
        /// The password must parse as a uint; otherwise nothing changes and no error is raised.
        /// Success switches on the logical licenses the option enables, and failed authentication
        /// raises a SCPI command error. Other results pass silently. The option is parsed with
        /// promotion before the password is checked.
        /// </summary>
        public void EnableService(string featureVersionText, string passwd, string modifiers = null)
        {
            PhysicalLicenseKey key = ParseOption(featureVersionText, true);
            ServiceEnabledLicenseCache.LicenseActionResult result = ServiceEnabledLicenseCache.LicenseActionResult.NoChange;

            uint code = 0;
            // Example: "123" parses and is checked by the service cache; "12a" or "-1" leave the
            // result at NoChange.
            if (uint.TryParse(passwd, out code))
            {
                result = m_serviceEnabledLicenseCache.AddLicense(key.Feature, key.VersionText, code, modifiers);
            }

            if (result == ServiceEnabledLicenseCache.LicenseActionResult.Success)
            {
                ActivateBackdoorLicensedSWApp(featureVersionText);
            }
            else if (result == ServiceEnabledLicenseCache.LicenseActionResult.FailedAuthentication)
            {
                throw new InstrumentException(ScpiStatusNumber.CommandError, new InvalidDataException("Invalid authentication code"));
            }
        }

        /// <summary>
        /// Same flow as EnableService without promotion. Success switches off the logical licenses
        /// the option enables.
        /// </summary>
        public void DisableService(string option, string passwd)
        {
            PhysicalLicenseKey key = ParseOption(option, false);
            ServiceEnabledLicenseCache.LicenseActionResult result = ServiceEnabledLicenseCache.LicenseActionResult.NoChange;

            uint code = 0;
            if (uint.TryParse(passwd, out code))
            {
                result = m_serviceEnabledLicenseCache.RemoveLicense(key.Feature, key.VersionText, code);
            }

            if (result == ServiceEnabledLicenseCache.LicenseActionResult.Success)
            {
                DeactivateBackdoorLicensedSWApp(option);
            }
            else if (result == ServiceEnabledLicenseCache.LicenseActionResult.FailedAuthentication)
            {
                throw new InstrumentException(ScpiStatusNumber.CommandError, new InvalidDataException("Invalid authentication code"));
            }
        }

        public PhysicalLicenseKey[] GetServiceList()
        {
            return m_serviceEnabledLicenseCache.GetAuthorizedKeys();
        }

        /// <summary>
        /// These three build a key from the whole featureVersion string with the
        /// PhysicalLicenseKey(string, true) constructor and defer to the service cache for the
        /// named client.
        /// </summary>
        internal bool CheckOutServiceLicense(string featureVersion, string client)
        {
            PhysicalLicenseKey key = new PhysicalLicenseKey(featureVersion, true);
            return m_serviceEnabledLicenseCache.CheckOutToClient(key, client);
        }

        internal bool CheckInServiceLicense(string featureVersion, string client)
        {
            PhysicalLicenseKey key = new PhysicalLicenseKey(featureVersion, true);
            return m_serviceEnabledLicenseCache.CheckInForClient(key, client);
        }

        internal bool IsServiceLicenseCheckedOut(string featureVersion, string client)
        {
            PhysicalLicenseKey key = new PhysicalLicenseKey(featureVersion, true);
            return m_serviceEnabledLicenseCache.IsCheckedOutToClient(key, client);
        }

        internal string GetServiceCheckoutSummary(PhysicalLicenseKey key)
        {
            return m_serviceEnabledLicenseCache.GetCheckoutSummary(key);
        }

        /// <summary>
        /// Every logical license whose FeatureEnablesLicense accepts the text is switched on and
        /// catalogued with the application container. The container is looked up again when it was
        /// missing. Entries are cast to LogicalLicenseBase.
        /// </summary>
        private void ActivateBackdoorLicensedSWApp(string featureVersionText)
        {
            lock (_logicalLicenseState)
            {
                foreach (string feature in _logicalFeatures.Keys)
                {
                    Agilent.SA.LogicalLicenses.LogicalLicenseBase logLicense = _logicalFeatures[feature] as Agilent.SA.LogicalLicenses.LogicalLicenseBase;
                    if (logLicense.FeatureEnablesLicense(featureVersionText))
                    {
                        logLicense.State = true;

                        if (m_iac == null)
                        {
                            GetIACHandle();
                        }
                        if (m_iac != null)
                            m_iac.CatalogBackDoorLicensedSWApp(feature);
                    }
                }
            }
        }

        private void DeactivateBackdoorLicensedSWApp(string featureVersionText)
        {
            lock (_logicalLicenseState)
            {
                foreach (string feature in _logicalFeatures.Keys)
                {
                    Agilent.SA.LogicalLicenses.LogicalLicenseBase logLicense = _logicalFeatures[feature] as Agilent.SA.LogicalLicenses.LogicalLicenseBase;
                    if (logLicense.FeatureEnablesLicense(featureVersionText))
                    {
                        logLicense.State = false;

                        if (m_iac == null)
                        {
                            GetIACHandle();
                        }
                        if (m_iac != null)
                            m_iac.DecatalogBackDoorLicensedSWApp(feature);
                    }
                }
            }
        }

        /// <summary>
        /// Parsed without promotion; the answer comes from the service cache alone.
        /// </summary>
        public bool IsServiceEnabled(string featureVersionText)
        {
            PhysicalLicenseKey key = ParseOption(featureVersionText, false);
            return m_serviceEnabledLicenseCache.IsLicensed(key);
        }

        public DateTime GetAusDate()
        {
            return m_installedLicensesCache.GetAusDate();
        }

        #endregion Service Licenses

        /// <summary>
        /// Applies only to the ModularSA product family. True when any valid installed ALP license
        /// is an upgrade feature for any configuration's module manager.
        /// </summary>
        internal bool ModularSAUpgradeExists
        {
            get
            {
                if (SystemApplication.SystemInfo.ProductFamily != ProductFamilyEnum.ModularSA)
                    return false;

                List<ModularSAModuleLicenseManager> caches =
                                GetAllModularSALicenseCaches();
                if (caches == null)
                    return false;

                InstalledLicense[] installedLicenses = m_installedLicensesCache.GetInstalledLicenses();
                foreach (InstalledLicense license in installedLicenses)
                {
                    foreach (ModularSAModuleLicenseManager cache in caches)
                    {
                        if (cache.IsModuleUpgradeFeature(license.Feature) && license.IsValid)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Collects the feature names of all valid installed ALP licenses and lets each module
        /// manager apply the ones it recognizes. Info tracing writes a summary such as "Upgraded 2
        /// modules with a total of 5 options:" followed by one line per manager that applied any.
        /// </summary>
        internal void ApplyModularSAUpgradeExists()
        {
            if (SystemApplication.SystemInfo.ProductFamily != ProductFamilyEnum.ModularSA)
                return;

            List<ModularSAModuleLicenseManager> caches =
                            GetAllModularSALicenseCaches();
            if (caches == null)
                return;

            SortedSet<string> upgradeLicenses = new SortedSet<string>();
            foreach (InstalledLicense license in m_installedLicensesCache.GetInstalledLicenses())
            {
                if (!license.IsValid)
                    continue;

                if (!upgradeLicenses.Contains(license.Feature))
                    upgradeLicenses.Add(license.Feature);
            }

            int count = 0;
            int modCount = 0;
            StringBuilder sb = new StringBuilder();
            foreach (ModularSAModuleLicenseManager cache in caches)
            {
                int mCount = cache.ApplyUpgradeLicenses(upgradeLicenses);
                if (mCount > 0)
                {
                    modCount++;
                    count += mCount;
                    if (sb.Length > 0)
                    {
                        sb.AppendLine();
                    }
                    sb.AppendFormat("    {0}: {1}", cache.ToString(), mCount);
                }
            }

            if (m_debug.TraceInfo)
            {
                string result = count == 0 ? "No modules upgraded" :
                    string.Format("Upgraded {0} modules with a total of {1} options:", modCount, count) + Environment.NewLine + sb.ToString();

                Trace.WriteLine(result, LicenseHandler.m_debug.DisplayName);
            }
        }

        /// <summary>
        /// Built once. The current configuration reuses m_modularSaLicenseCache, and other enabled,
        /// displayable configurations get new managers from their host-id model and serial. Returns
        /// null when no configuration instance exists; the list is cached until Dispose clears it.
        /// </summary>
        private List<ModularSAModuleLicenseManager> GetAllModularSALicenseCaches()
        {
            if (m_allModularSALicenseCaches != null)
                return m_allModularSALicenseCaches;
            else if (xSAConfiguration.Instance == null)
                return null;

            m_allModularSALicenseCaches = new List<ModularSAModuleLicenseManager>();

            foreach (string configName in xSAConfiguration.Instance.GetEnabledConfigurationNames())
            {
                if (configName == xSAConfiguration.Instance.CurrentProcessConfigName)
                {
                    m_allModularSALicenseCaches.Add(m_modularSaLicenseCache);
                }
                else if (xSAConfiguration.Instance.IsProcessConfigDisplayable(configName))
                {
                    IxSAProcessConfiguration cfg = xSAConfiguration.Instance.GetConfiguration(configName);
                    if (cfg == null)
                    {
                        continue;
                    }

                    ModularSAModuleLicenseManager cache = new ModularSAModuleLicenseManager(
                                    cfg.HostIdModel, cfg.HostIdSerialNumber, new ModuleLicenseValidatorProxy(this));
                    m_allModularSALicenseCaches.Add(cache);
                }
            }

            return m_allModularSALicenseCaches;
        }

        public string Name
        {
            get { return m_name; }
        }

        /// <summary>
        /// A null lease means the remoting infrastructure never expires this object.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null; // we are the keepers of the lifetime
        }

        /// <summary>
        /// Publishes only Error-severity reports under the name "LicenseHandler"; other severities
        /// are dropped.
        /// </summary>
        internal static void ReportException(Exception ex, string msg, EventLogEntryType severity)
        {
            if (severity == EventLogEntryType.Error)
            {
                MessageLogger.Instance.PublishException("LicenseHandler", ex);
            }
        }

        internal static void AssertWarning(string key, bool condition, string message)
        {
        }

        internal PhysicalLicenseTable PhysicalLicenseLookupTable
        {
            get { return _physicalFeatures; }
        }

        #region AlpEvents

        /// <summary>
        /// ALP removal callback. During startup it is only queued. Otherwise, when a physical
        /// license exists for the exact feature and version, the installed cache is told its data
        /// changed and a reevaluation is queued that may set the state to Invalid.
        /// </summary>
        public void OnLicenseRemoved(AgilentLicense license)
        {
            if (DelayAlpEntryProcessing(DelayedAlpEventType.Removed, license))
                return;

            var diagTimer = DiagTimer.ConditionallyCreateTimer("License removed", license, isBoot: false);
            try
            {
                // The counter covers the whole body, so AlpEventInProcess and Dispose's wait see
                // this handler running.
                Interlocked.Increment(ref m_alpEventsInProcess);

                string feature = license.Feature;
                string version = license.Version;
                PhysicalLicenseKey key = new PhysicalLicenseKey(feature, version);
                IPhysicalLicense license1 = _physicalFeatures[key];
                if (license1 == null)
                    return;

                m_installedLicensesCache.NotifyLicensesChanged();

                // Invalid and Invalidated are only applied if, after validation, no other source
                // still licenses it.
                _licenseActionQueue.Add(new LicenseRemovedExpiredAction(RevaluateRemovedExpiredPhysicalLicense,
                                                                        license1, PhysicalLicenseState.Invalid,
                                                                        PhysicalLicenseEventType.Invalidated));
            }
            catch (Exception ex)
            {
                MessageLogger.Instance.PublishException("OnLicenseRemoved()", ex);
            }
            finally
            {
                Interlocked.Decrement(ref m_alpEventsInProcess);

                if (diagTimer != null) diagTimer.Stop();
            }
        }

        /// <summary>
        /// Promotes an uninstalled definition for the exact key first, so a newly installed option
        /// gets a license object. It then records the new expiration and the prior state and queues
        /// validation, which notifies only if the state changes.
        /// </summary>
        public void OnLicenseInstalled(AgilentLicense license)
        {
            if (DelayAlpEntryProcessing(DelayedAlpEventType.Installed, license))
                return;

            var diagTimer = DiagTimer.ConditionallyCreateTimer("License installed", license, isBoot: false);
            try
            {
                Interlocked.Increment(ref m_alpEventsInProcess);

                PhysicalLicenseKey key = new PhysicalLicenseKey(license.Feature, license.Version);
                PhysicalLicenseState oldState = PhysicalLicenseState.Unknown;

                // Before this call a freshly installed option may have no object; afterwards the
                // lookup below can find it.
                CheckForUninstalledValidLicense(key);

                IPhysicalLicense physicalLicense = _physicalFeatures[key];
                if (physicalLicense == null) return;

                physicalLicense.ExpirationDate = license.ExpirationDate;
                oldState = physicalLicense.State;

                m_installedLicensesCache.NotifyLicensesChanged();

                _licenseActionQueue.Add(new LicenseInstallAction(ReevaluateInstalledPhysicalLicense, oldState, physicalLicense));
            }
            catch (Exception ex)
            {
                MessageLogger.Instance.PublishException("OnLicenseInstalled()", ex);
            }
            finally
            {
                Interlocked.Decrement(ref m_alpEventsInProcess);

                if (diagTimer != null) diagTimer.Stop();
            }
        }

        /// <summary>
        /// Same as OnLicenseRemoved, except that a license no longer licensed by any source becomes
        /// Expired with an Expired notification.
        /// </summary>
        public void OnLicenseExpired(AgilentLicense license)
        {
            if (DelayAlpEntryProcessing(DelayedAlpEventType.Expired, license))
                return;

            var diagTimer = DiagTimer.ConditionallyCreateTimer("License expired", license, isBoot: false);
            try
            {
                Interlocked.Increment(ref m_alpEventsInProcess);

                string feature = license.Feature;
                string version = license.Version;
                PhysicalLicenseKey key = new PhysicalLicenseKey(feature, version);
                IPhysicalLicense license1 = _physicalFeatures[key];
                if (license1 == null)
                    return;

                m_installedLicensesCache.NotifyLicensesChanged();

                _licenseActionQueue.Add(new LicenseRemovedExpiredAction(RevaluateRemovedExpiredPhysicalLicense,
                                                                        license1, PhysicalLicenseState.Expired,
                                                                        PhysicalLicenseEventType.Expired));
            }
            catch (Exception ex)
            {
                MessageLogger.Instance.PublishException("OnLicenseExpired()", ex);
            }
            finally
            {
                Interlocked.Decrement(ref m_alpEventsInProcess);

                if (diagTimer != null) diagTimer.Stop();
            }
        }

        /// <summary>
        /// Not delayed during startup. Subscribers run synchronously on the ALP callback thread,
        /// and their exceptions are published.
        /// </summary>
        public void OnTimeRollbackDetected()
        {
            var diagTimer = DiagTimer.ConditionallyCreateTimer("Time Rollback Detected", startLevel: TraceLevel.Info);
            try
            {
                Interlocked.Increment(ref m_alpEventsInProcess);

                if (this.TimeRollbackedEvent != null)
                {
                    this.TimeRollbackedEvent(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                MessageLogger.Instance.PublishException("OnTimeRollbackDetected()", ex);
            }
            finally
            {
                Interlocked.Decrement(ref m_alpEventsInProcess);

                if (diagTimer != null) diagTimer.Stop();
            }
        }

        /// <summary>
        /// True while ALP is not initialized, while any handler is running, while startup-delayed
        /// events remain, or while bundle notifications are still pending (checked without
        /// waiting). With ALP uninitialized it is always true, so WaitForAlpEventComplete would
        /// wait out its full timeout.
        /// </summary>
        public bool AlpEventInProcess
        {
            get
            {
                if (!m_alpInitialized)
                    return true;

                long eventsInProcess = Interlocked.Read(ref m_alpEventsInProcess);
                if (eventsInProcess > 0)
                    return true;

                if (m_delayedAlpEvents.Count > 0)
                    return true;

                return !m_bundleAuthorizedLicenseCache.WaitForNotifications(0);
            }
        }

        /// <summary>
        /// Polls every 100 ms until nothing is in process or timeoutSec has passed; 5.0 seconds
        /// allows about 50 polls. Info tracing records a marker when the wait exceeded 50 ms or
        /// timed out. Returns whether activity finished in time.
        /// </summary>
        public bool WaitForAlpEventComplete(double timeoutSec = 10.0)
        {
            DateTime startTime = DateTime.Now;
            DateTime endTime = startTime.AddSeconds(timeoutSec);

            bool success = false;
            do
            {
                if (!AlpEventInProcess)
                {
                    success = true;
                    break;
                }

                Thread.Sleep(100);
            }
            while (DateTime.Now < endTime);

            TimeSpan elapsedTime = DateTime.Now - startTime;

            if (m_debug.TraceInfo &&
                (elapsedTime.TotalMilliseconds > 50 || !success))
            {
                string msg = success ? string.Format("ALP events completed in {0} seconds", elapsedTime.TotalSeconds.ToString("0.0##")) :
                                       string.Format("Timed out after {0} seconds waiting for ALP events to complete", elapsedTime.TotalSeconds.ToString("0.0##"));

                var dRuntimeData = InstrumentServiceProvider.GetService<Agilent.SA.InstInterfaces.IDiagRuntimeData>();
                if (dRuntimeData != null)
                {
                    dRuntimeData.AddCodeMarkerIf(TraceLevel.Verbose,
                                    Agilent.SA.InstInterfaces.DiagRuntimeCategory.LowPriority,
                                    "Wait for ALP Events Complete", msg);
                }
            }

            return success;
        }

        /// <summary>
        /// Runs from the action queue and does nothing after Dispose. It revalidates the license,
        /// notifies only when the state changed, and then lets the bundle cache propagate dependent
        /// changes.
        /// </summary>
        private void ReevaluateInstalledPhysicalLicense(PhysicalLicenseState priorState, IPhysicalLicense physicalLicense)
        {
            if (m_disposed)
                return;

            try
            {
                if (physicalLicense != null)
                {
                    physicalLicense.Validate();
                    if (physicalLicense.State != priorState)
                        physicalLicense.Notify();
                }

                m_bundleAuthorizedLicenseCache.NotifyOfChanges();
            }
            catch (Exception ex)
            {
                MessageLogger.Instance.PublishException("ReevaluateInstalledPhysicalLicense()", ex);
            }
        }

        /// <summary>
        /// After validation, a license still valid through another source stays valid. If its
        /// provider is the bundle or service cache, that cache reapplies its state. A license no
        /// longer valid and not in an active state gets the given state, Invalid or Expired, and
        /// the matching notification.
        /// </summary>
        private void RevaluateRemovedExpiredPhysicalLicense(IPhysicalLicense physicalLicense, PhysicalLicenseState notActiveState, PhysicalLicenseEventType notActiveEvent)
        {
            if (m_disposed)
                return;

            try
            {
                if (physicalLicense != null)
                {
                    PhysicalLicenseState oldState = physicalLicense.State;
                    physicalLicense.Validate();

                    // Providers are told apart by Name, matching the cache recorded by
                    // SetPhysicalLicenseProvider.
                    if (physicalLicense.IsValid())
                    {
                        PhysicalLicenses.PhysicalLicenseBase pLB = physicalLicense as PhysicalLicenses.PhysicalLicenseBase;
                        if (pLB != null)
                        {
                            if (pLB.Provider.Name == m_bundleAuthorizedLicenseCache.Name)
                            {
                                m_bundleAuthorizedLicenseCache.SetBundledLicenseState(physicalLicense);
                            }
                            else if (pLB.Provider.Name == m_serviceEnabledLicenseCache.Name)
                            {
                                m_serviceEnabledLicenseCache.SetLicenseState(physicalLicense);
                            }
                        }
                    }
                    else if (!physicalLicense.IsActiveState)
                    {
                        physicalLicense.State = notActiveState;
                        physicalLicense.Notify(notActiveEvent);
                    }
                }

                m_bundleAuthorizedLicenseCache.NotifyOfChanges();
            }
            catch (Exception ex)
            {
                MessageLogger.Instance.PublishException("RevaluateRemovedExpiredPhysicalLicense()", ex);
            }
        }

        #endregion AlpEvents
        #endregion Public Methods

        /// <summary>
        /// Handed to the bundle and service caches. It lets them query ALP, bundle and service
        /// licensing, fetch physical licenses, promote uninstalled definitions and queue actions on
        /// this handler.
        /// </summary>
        private class InstalledLicenseStorageCoordinator : IInstalledLicenseStorageCoordinator
        {
            private LicenseHandler _licHandler;

            public InstalledLicenseStorageCoordinator(LicenseHandler licHandler)
            {
                _licHandler = licHandler;
            }

            public void UpdatePhysicalLicenseList(PhysicalLicenseKey key)
            {
                _licHandler.CheckForUninstalledValidLicense(key);
            }

            public bool IsLicensedByALP(PhysicalLicenseKey key)
            {
                bool licensed = _licHandler.m_installedLicensesCache.IsLicensed(key, true);
                if (LicenseHandler.DebugSwitch.TraceVerbose)
                {
                    Trace.WriteLine(string.Format("IsLicensedByALP({0}) returning {1}", key, licensed),
                                    LicenseHandler.DebugSwitch.DisplayName);
                }
                return licensed;
            }

            public bool IsLicensedByBundle(PhysicalLicenseKey key)
            {
                bool licensed = _licHandler.m_bundleAuthorizedLicenseCache.IsValid(key);
                if (LicenseHandler.DebugSwitch.TraceVerbose)
                {
                    Trace.WriteLine(string.Format("IsLicensedByBundle({0}) returning {1}", key, licensed),
                                    LicenseHandler.DebugSwitch.DisplayName);
                }
                return licensed;
            }

            public bool IsLicensedByService(PhysicalLicenseKey key)
            {
                bool licensed = _licHandler.m_serviceEnabledLicenseCache.IsLicensed(key);
                if (LicenseHandler.DebugSwitch.TraceVerbose)
                {
                    Trace.WriteLine(string.Format("IsLicensedByService({0}) returning {1}", key, licensed),
                                    LicenseHandler.DebugSwitch.DisplayName);
                }
                return licensed;
            }

            public IPhysicalLicense GetPhysicalLicense(PhysicalLicenseKey key)
            {
                if (!_licHandler._physicalFeatures.Contains(key))
                    return null;

                return _licHandler._physicalFeatures[key];
            }

            public string ModelNumber
            {
                get { return _licHandler.m_modelNumber; }
            }

            public bool ModelIsValid
            {
                get { return _licHandler.m_modelNumberValidated; }
            }

            public void AddActionToQueue(LicenseActionBase action)
            {
                _licHandler._licenseActionQueue.Add(action);
            }
        }

        /// <summary>
        /// Lets module license managers consult ALP, always at version 1.000. DeleteFeature removes
        /// a license file only for feature names containing "_MU_"; every other name is ignored.
        /// </summary>
        private sealed class ModuleLicenseValidatorProxy : IExternalLicenseValidator
        {
            private LicenseHandler _licHandler;

            public ModuleLicenseValidatorProxy(LicenseHandler licHandler)
            {
                _licHandler = licHandler;
            }

            public bool IsFeatureLicensed(string feature)
            {
                PhysicalLicenseKey key = new PhysicalLicenseKey(feature, DefaultLicenseVersion);
                bool licensed = _licHandler.m_installedLicensesCache.IsLicensed(key, true);
                if (LicenseHandler.DebugSwitch.TraceVerbose)
                {
                    Trace.WriteLine(string.Format("IsLicensedByALP({0}) returning {1}", key, licensed),
                                    LicenseHandler.DebugSwitch.DisplayName);
                }
                return licensed;
            }

            public void DeleteFeature(string feature)
            {
                if (!feature.Contains("_MU_"))
                    return;

                if (LicenseHandler.DebugSwitch.TraceVerbose)
                {
                    Trace.WriteLine(string.Format("Deleteing module upgrade license feature {0}", feature),
                                    LicenseHandler.DebugSwitch.DisplayName);
                }

                _licHandler.RemoveLicenseFile(new PhysicalLicenseKey(feature, DefaultLicenseVersion));
            }
        }

        /// <summary>
        /// Wrapper over DiagRuntimeIntervalTimer. ConditionallyCreateTimer returns null unless info
        /// tracing is on, which is why callers null-check; CreateTimer always returns a timer. Boot
        /// timers use the Boot category, others LowPriority.
        /// </summary>
        internal class DiagTimer
        {
            private DiagRuntimeIntervalTimer m_diagTimer = null;

            public DiagTimer(string codeContext, string paramInfo)
            {
            }

            /// <summary>
            /// The license overload passes "feature=&lt;f&gt;, version=&lt;v&gt;" as the parameter
            /// text.
            /// </summary>
            internal static DiagTimer ConditionallyCreateTimer(string codeContext, AgilentLicense license,
                                                    TraceLevel startLevel = TraceLevel.Info, bool isBoot = false)
            {
                return ConditionallyCreateTimer(codeContext,
                                    string.Format("feature={0}, version={1}", license.Feature, license.Version),
                                    startLevel, false);
            }

            /// <summary>
            /// Both conditional overloads create the timer with isBoot false, so conditional timers
            /// always land in the LowPriority category.
            /// </summary>
            internal static DiagTimer ConditionallyCreateTimer(string codeContext, string paramInfo = "",
                                                    TraceLevel startLevel = TraceLevel.Info, bool isBoot = false)
            {
                if (!LicenseHandler.m_debug.TraceInfo)
                    return null;

                return CreateTimer(codeContext, paramInfo, startLevel, false);
            }

            internal static DiagTimer CreateTimer(string codeContext, string paramInfo = "",
                                                    TraceLevel startLevel = TraceLevel.Info, bool isBoot = false)
            {
                DiagTimer timer = new DiagTimer(codeContext, paramInfo);
                DiagRuntimeCategory category = isBoot ? DiagRuntimeCategory.Boot : DiagRuntimeCategory.LowPriority;
                timer.m_diagTimer = new DiagRuntimeIntervalTimer(codeContext, category, startLevel, paramInfo);
                return timer;
            }

            public void Stop(string paramInfo = null)
            {
                if (m_diagTimer != null)
                {
                    if (string.IsNullOrEmpty(paramInfo))
                        m_diagTimer.Stop();
                    else
                        m_diagTimer.Stop(paramInfo);
                }
            }
        }
    }
}
