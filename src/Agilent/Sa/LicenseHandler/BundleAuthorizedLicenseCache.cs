/*
 * Tracks licenses that are bundles, works out which of their entries are currently authorized, and
 * answers bundle-provider queries from those results. HandleBundleAuthorizations registers each
 * bundle leader, indexes its hardware entries and subscribes to its Changed event. Registration
 * and change events only set _validationRequired; the next query or NotifyOfChanges runs Validate,
 * which rebuilds every table from the registered leaders. Validate then compares the new flags
 * with a snapshot of the old ones and pushes Expired or Installed state changes through the
 * storage coordinator, with Notify calls run on thread-pool threads. Tables are guarded by
 * _lockState; pending notifications use their own lock so WaitForNotifications can poll them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

using Agilent.SA.LicenseCommonInterfaces;
using Agilent.SA.LicenseHandlerInterfaces;
using Agilent.SA.PhysicalLicenseInterfaces;
using Agilent.SA.SystemApplication;

namespace Agilent.SA.LicenseHandler
{

    /// <summary>
    /// Class caches information about Physical Licenses that are Bundles and their contents (i.e. their entries) 
    /// </summary>
    class BundleAuthorizedLicenseCache : IPhysicalLicenseSource, IPhysicalLicenseProvider
    {
        /// <summary>
        /// Set once by Dispose; after that Validate returns at once, so queries answer from the
        /// emptied tables with false, null or empty results.
        /// </summary>
        private bool _disposed = false;
        /// <summary>
        /// Every entry of every registered leader's BundledLicenses, mapped to whether at least one
        /// valid leader authorizes it for the running firmware; filled only by Validate.
        /// </summary>
        private SortedList<PhysicalLicenseBundleEntryInfo, bool> _authorizedFeatures = new SortedList<PhysicalLicenseBundleEntryInfo, bool>();
        /// <summary>
        /// Feature/version key to entry, rebuilt by Validate so key-based queries can reach the
        /// flags in _authorizedFeatures; holds unauthorized entries too. Each entry must give a
        /// distinct key, since SortedList.Add throws on a duplicate key.
        /// </summary>
        private SortedList<PhysicalLicenseKey, PhysicalLicenseBundleEntryInfo> _bundleEntryInfoLookup = new SortedList<PhysicalLicenseKey, PhysicalLicenseBundleEntryInfo>();

        // Lookup by bundled license entity-description to supply leader of bundle that auththorized it
        private SortedDictionary<PhysicalLicenseBundleEntryInfo, IPhysicalLicense> _authorizedByTable = new SortedDictionary<PhysicalLicenseBundleEntryInfo, IPhysicalLicense>();

        // List of licenses that contain license bundles
        private List<IPhysicalLicense> _authorizingLicenses = new List<IPhysicalLicense>();

        // Notes that support HW licensing
        private SortedDictionary<PhysicalLicenseKey, List<IPhysicalLicense>> _hwBundledLicenseTable = new SortedDictionary<PhysicalLicenseKey, List<IPhysicalLicense>>();
        /// <summary>
        /// Feature name to all feature/version keys seen for it, used by IsValid when the query key
        /// matches any version.
        /// </summary>
        private SortedDictionary<string, SortedSet<PhysicalLicenseKey>> _featureToKeyLookup = new SortedDictionary<string, SortedSet<PhysicalLicenseKey>>();

        /// <summary>
        /// Prefix that SetBundledLicenseState writes into LicenseKey; it is also checked there to
        /// spot a license that was already marked.
        /// </summary>
        private const string EnabledByText = "enabled by ";
        /// <summary>
        /// Notification id to license for Notify calls queued on the thread pool but not yet
        /// finished; guarded by locking this dictionary itself, not _lockState.
        /// </summary>
        private Dictionary<int, IPhysicalLicense> _pendingNotifications = new Dictionary<int, IPhysicalLicense>();
        /// <summary>
        /// Static, so the counter is shared by all instances of the class.
        /// </summary>
        private static int _nextNotificationId = 0;

        /// <summary>
        /// Guards the authorization tables, the hardware table, the leader list and the
        /// hardware-license cache.
        /// </summary>
        object _lockState = new object();
        /// <summary>
        /// Starts true so the first query builds the tables; set by registration, Changed events
        /// and Clear, and cleared only at the end of a full Validate.
        /// </summary>
        private bool _validationRequired = true;

        // Caching of authorized hw licenses
        List<PhysicalLicenseKey> _authorizedHwLicensesCache = null;
        /// <summary>
        /// Include-model flag the cached result was built with; a call with the other flag value
        /// rebuilds the cache.
        /// </summary>
        bool _authHwLicCacheIncludesModel = false;
        /// <summary>
        /// When the cache was built; MinValue together with a null list means no cache.
        /// </summary>
        DateTime _authHwLicCacheTime = DateTime.MinValue;

        /// <summary>
        /// May be null; GetPhysicalLicense then returns null and Validate skips all state notices.
        /// </summary>
        private IInstalledLicenseStorageCoordinator _licenseStorageCoordinator;

        // Public Key Token for SA License Management Assembly
        string _publicKeyToken;

        #region Public API

        /// <summary>
        /// Records the public key token of this class's assembly; HandleBundleAuthorizations
        /// accepts only licenses whose implementing type comes from an assembly with the same
        /// token.
        /// </summary>
        public BundleAuthorizedLicenseCache( IInstalledLicenseStorageCoordinator licStorageCoordinator)
        {
            _publicKeyToken = LicenseHandler.GetPublicKeyToken(this.GetType().Assembly.FullName);
            _licenseStorageCoordinator = licStorageCoordinator;
        }


        /// <summary>
        /// Registers a bundle leader: non-bundles, already registered licenses and licenses from an
        /// assembly with another token are ignored. Nothing is evaluated here; the next query
        /// re-runs Validate because _validationRequired is set.
        /// </summary>
        public void HandleBundleAuthorizations(IPhysicalLicense physicalLicense)
        {
            // Only handling license bundles at this time
            if (physicalLicense.IsLicenseBundle == false)
                return;

            // Quit if this license is already being processed
            if (_authorizingLicenses.Contains(physicalLicense))
                return;

            // The token is taken from the license object's runtime type, not from the interface it
            // is used through.
            string otherToken = LicenseHandler.GetPublicKeyToken(physicalLicense.GetType().Assembly.FullName);
            // A mismatch returns before subscribing or adding, so that license never authorizes
            // anything here.
            if (! _publicKeyToken.Equals( otherToken ))
            {
                return;
            }

            // Subscribing means any later change to the leader marks the tables stale; Dispose
            // removes this handler again.
            physicalLicense.Changed += new PhysicalLicenseChangeEventDelegate(AuthorizingLicense_Changed);
            PhysicalLicenseKey key = physicalLicense.Key;
            Trace.WriteLineIf(LicenseHandler.DebugSwitch.TraceInfo, string.Format("BundleAuthorizedLicenseCache._authorizingLicenses adding '{0}'", key), LicenseHandler.DebugSwitch.DisplayName);

            lock (_lockState)
            {
                _authorizingLicenses.Add(physicalLicense);
                // Hardware entries are indexed only here, at registration; Validate does not
                // rebuild this table.
                PhysicalLicenseBundleEntryInfo[] entries = physicalLicense.BundledHwLicenses;
                if (entries != null)
                {
                    foreach (PhysicalLicenseBundleEntryInfo bundledHwLicEntry in entries)
                    {
                        PhysicalLicenseKey keyPhysicalLicense = new PhysicalLicenseKey(bundledHwLicEntry.Feature, bundledHwLicEntry.Version);
                        if (!_hwBundledLicenseTable.ContainsKey(keyPhysicalLicense))
                        {
                            _hwBundledLicenseTable.Add(keyPhysicalLicense, new List<IPhysicalLicense>());
                        }
                        // Leaders are appended in registration order; for example, if bundles A
                        // and then B both list the same hardware feature and version, that key
                        // maps to [A, B], and the hardware queries try A first.
                        _hwBundledLicenseTable[keyPhysicalLicense].Add(physicalLicense);
                        Trace.WriteLineIf(LicenseHandler.DebugSwitch.TraceInfo, string.Format("BundleAuthorizedLicenseCache._hwBundledLicenseTable adding '{0}' enables HW Feature '{1}'", key, keyPhysicalLicense), LicenseHandler.DebugSwitch.DisplayName);
                    }
                }

                _validationRequired = true;
            }
        }


        /// <summary>
        /// Only flags the tables as stale; the rebuild and any notices wait for the next query or
        /// NotifyOfChanges.
        /// </summary>
        private void AuthorizingLicense_Changed(PhysicalLicenseKey key, PhysicalLicenseChangedEventArgs args)
        {
            lock (_lockState)
            {
                _validationRequired = true;
            }
        }


        /// <summary>
        /// Evaluate which bundled licenses are authorized, as well as by which leader FE license
        /// </summary>
        private void Validate()
        {
            // After Dispose there is nothing to evaluate.
            if (_disposed)
                return;
            // Tables still match the leaders, so nothing is rebuilt and no notices fire.
            if (!_validationRequired)
                return;

            // Running firmware level; only its first part is given, and it is compared against
            // each entry's EarliestFirmwareVersion.
            FirmwareVersionIdentifier systemFwVersion = new FirmwareVersionIdentifier(SystemInfo.FirmwareLevel, null, null);
            // Snapshot lists: previously authorized entries go into expiredEntries as true
            // (candidates to expire), previously unauthorized ones into enabledEntries as false.
            // After the rebuild, each entry that is authorized flips these to false and true.
            // Example: E authorized before and now keeps no notice; F unauthorized before and now
            // authorized gets an enabled notice; G authorized before and now unauthorized or gone
            // stays true and is expired. An entry absent from the old snapshot gets no notice.
            SortedList<PhysicalLicenseBundleEntryInfo, bool> expiredEntries = new SortedList<PhysicalLicenseBundleEntryInfo, bool>();
            SortedList<PhysicalLicenseBundleEntryInfo, bool> enabledEntries = new SortedList<PhysicalLicenseBundleEntryInfo, bool>();
            lock (_lockState)
            {
                // Examine current state of entries; fire Expired or Enabled events if appropriate when complete
                foreach (PhysicalLicenseBundleEntryInfo entry in _authorizedFeatures.Keys)
                {
                    if (_authorizedFeatures[entry])
                    {
                        // Stash away authorized entry
                        expiredEntries.Add(entry, true);
                    }
                    else
                    {
                        // Stash away unauthorized entry
                        enabledEntries.Add(entry, false);
                    }
                }

                // Clear wipes all derived tables and the hardware cache; the old state survives
                // only in the two snapshot lists. Clear locks _lockState again, which the monitor
                // allows on the same thread.
                Clear();
                foreach (IPhysicalLicense authorizingLicense in _authorizingLicenses)
                {
                    // These are the general bundled entries, not the BundledHwLicenses indexed at
                    // registration.
                    PhysicalLicenseBundleEntryInfo[] entries = authorizingLicense.BundledLicenses;
                    if (entries == null)
                        continue;

                    Trace.WriteLineIf(LicenseHandler.DebugSwitch.TraceVerbose, string.Format("BundleAuthorizedLicenseCache.Validate() evaluating license bundle: {0}", authorizingLicense.Key),  LicenseHandler.DebugSwitch.DisplayName);
                    foreach (PhysicalLicenseBundleEntryInfo entry in entries)
                    {
                        // A leader's own validity is checked per entry, and the firmware check
                        // runs only when the leader is valid.
                        bool valid = authorizingLicense.IsValid();
                        if (valid && ! IsValidForRelease(authorizingLicense, systemFwVersion, entry))
                        {
                            valid = false;

                            Trace.WriteLineIf(LicenseHandler.DebugSwitch.TraceWarning, string.Format("BundleAuthorizedLicenseCache.Validate() {0} requires {1} for {2}, but running {3}, so not yet enabled",
                                authorizingLicense.ToString(), entry.EarliestFirmwareVersion.ToString(), entry.ToString(), systemFwVersion.ToString() ), LicenseHandler.DebugSwitch.DisplayName);
                        }

                        // The first leader listing an entry records its flag and becomes its
                        // authorizer; a later leader replaces it only when valid and the recorded
                        // flag is false. Example: A invalid, B valid and C valid all list E,
                        // giving E=false by A, then E=true by B, and C changes nothing.
                        if (!_authorizedFeatures.ContainsKey(entry))
                        {
                            Trace.WriteLineIf(LicenseHandler.DebugSwitch.TraceVerbose, string.Format("BundleAuthorizedLicenseCache.Validate() setting {0}={1}", entry.ToString(), valid),
                                              LicenseHandler.DebugSwitch.DisplayName);
                            _authorizedFeatures.Add(entry, valid);
                            _authorizedByTable.Add(entry, authorizingLicense);
                        }
                        else
                        {
                            if (valid && ! _authorizedFeatures[entry])
                            {
                                Trace.WriteLineIf(LicenseHandler.DebugSwitch.TraceVerbose, string.Format("BundleAuthorizedLicenseCache.Validate() setting {0}={1}", entry.ToString(), valid), 
                                    LicenseHandler.DebugSwitch.DisplayName);
                                _authorizedFeatures[entry] = true;
                                _authorizedByTable[entry] = authorizingLicense;
                            }
                        }
                    }
                }

                // Rebuild lookups
                foreach (PhysicalLicenseBundleEntryInfo entry in _authorizedFeatures.Keys)
                {
                    // Rebuilds the key lookups from every entry, authorized or not, so key queries
                    // can also find unauthorized entries.
                    PhysicalLicenseKey key = new PhysicalLicenseKey(entry.Feature, entry.Version);
                    _bundleEntryInfoLookup.Add(key, entry);

                    SortedSet<PhysicalLicenseKey> licKeysForFeature;
                    if (_featureToKeyLookup.ContainsKey(entry.Feature))
                    {
                        licKeysForFeature = _featureToKeyLookup[entry.Feature];
                    }
                    else
                    {
                        licKeysForFeature = new SortedSet<PhysicalLicenseKey>();
                        _featureToKeyLookup.Add(entry.Feature, licKeysForFeature);
                    }

                    if (!licKeysForFeature.Contains(key))
                    {
                        licKeysForFeature.Add(key);
                    }

                    // Entries still or newly authorized cancel their expiry and confirm their
                    // enabling; see the snapshot example above.
                    if (_authorizedFeatures[entry])
                    {
                        if (expiredEntries.ContainsKey(entry))
                        {
                            expiredEntries[entry] = false;
                        }
                        if (enabledEntries.ContainsKey(entry))
                        {
                            enabledEntries[entry] = true;
                        }
                    }
                }

                // Cleared inside the lock, after all tables are consistent; a Changed event
                // arriving later sets it again.
                _validationRequired = false;
            }

            // Debug - list contents
            if (LicenseHandler.DebugSwitch.TraceInfo)
            {
                // Debug listing of every entry with its earliest firmware level and authorization
                // flag.
                Trace.WriteLineIf(LicenseHandler.DebugSwitch.TraceInfo, string.Format("List of Bundle Authorized Licenses, system FW Rev={0}, count={1}:", systemFwVersion.ToString(), _authorizedFeatures.Count), LicenseHandler.DebugSwitch.DisplayName);
                StringBuilder sb = new StringBuilder();
                int perLineCount = 0;
                int maxFwLevelStrLen = 0;

                int maxFeatureStrLen = 0;
                foreach (PhysicalLicenseBundleEntryInfo key in _authorizedFeatures.Keys)
                {
                    // Three entries per line: after the third, a new line starts and the counter
                    // resets.
                    if (perLineCount > 2)
                    {
                        if(sb.Length > 0)
                            sb.AppendLine();
                        perLineCount = 0;
                    }
                    if( perLineCount == 0)
                    {
                        sb.Append("    ");
                    }

                    if (perLineCount > 0)
                        sb.Append("; ");

                    PhysicalLicenseKey licKey = new PhysicalLicenseKey(key.Feature, key.Version);
                    int len = licKey.ToString().Length;
                    if (len > maxFeatureStrLen)
                        maxFeatureStrLen = len;

                    // Padding uses the widest value seen so far, so an entry only lines up with
                    // entries listed before it.
                    string fwLevel = key.EarliestFirmwareVersion.ToString();
                    if (fwLevel.Length > maxFwLevelStrLen)
                        maxFwLevelStrLen = fwLevel.Length;

                    sb.AppendFormat("{0}, {1}, Auth={2}", licKey.ToString().PadRight(maxFeatureStrLen), fwLevel.PadRight(maxFwLevelStrLen), _authorizedFeatures[key] ? "Y" : "N");
                    perLineCount++;
                }
                Trace.WriteLineIf(LicenseHandler.DebugSwitch.TraceInfo, sb.ToString());
            }

            // Finally, reverse enabled or expired entries as necessary
            if (_licenseStorageCoordinator != null)
            {
                // Runs after the lock is released; expirations are processed before enablings.
                FireExpirationNotices(expiredEntries);
                FireEnabledNotices(enabledEntries);
            }
        }

        /// <summary>
        /// Model-based bundles always pass. Otherwise the running firmware must be at least the
        /// entry's earliest version: an entry needing a higher level than the one running returns
        /// false and stays unauthorized.
        /// </summary>
        private bool IsValidForRelease(IPhysicalLicense authorizingLicense, FirmwareVersionIdentifier systemFwVersion, PhysicalLicenseBundleEntryInfo lic)
        {
            // Model-based bundles exempt from release-stamp limitations
            if (authorizingLicense.IsModelBasedBundle)
            {
                return true;
            }

            if (systemFwVersion.CompareTo(lic.EarliestFirmwareVersion) < 0)
                return false;
            return true;
        }


        /// <summary>
        /// Handles only entries flagged true in the snapshot, meaning they changed from
        /// unauthorized to authorized.
        /// </summary>
        private void FireEnabledNotices(SortedList<PhysicalLicenseBundleEntryInfo, bool> enabledEntries)
        {
            // Now, for each license that should be enabled, set the state of those licenses
            foreach (PhysicalLicenseBundleEntryInfo licInfo in enabledEntries.Keys)
            {
                if (enabledEntries[licInfo])
                {
                    PhysicalLicenseKey licKey = new PhysicalLicenseKey(licInfo.Feature, licInfo.Version);

                    // The coordinator is asked to update its list for this key even when the
                    // license is then skipped as null or ALP-licensed.
                    _licenseStorageCoordinator.UpdatePhysicalLicenseList(licKey);
                    IPhysicalLicense physLic = GetPhysicalLicense(licKey);
                    if (physLic == null)
                        continue;

                    // If this license is also alp-licensed, don't mess with its status
                    if (_licenseStorageCoordinator.IsLicensedByALP(licKey))
                        continue;

                    Trace.WriteLineIf(LicenseHandler.DebugSwitch.TraceVerbose, string.Format("BundleAuthorizedLicenseCache.Validate() firing {0}.Notify(Installed)", physLic.Key), LicenseHandler.DebugSwitch.DisplayName);

                    // Update the state of the licenses, including firing appropriate notifications
                    SetBundledLicenseState(physLic);
                }
            }
        }


        /// <summary>
        /// Handles only entries still flagged true, meaning they were authorized before and are not
        /// now.
        /// </summary>
        private void FireExpirationNotices(SortedList<PhysicalLicenseBundleEntryInfo, bool> expiredEntries)
        {
            // Now, for each license that should be disabled, call the Expire for thoselicenses
            foreach (PhysicalLicenseBundleEntryInfo licInfo in expiredEntries.Keys)
            {
                if (expiredEntries[licInfo])
                {
                    PhysicalLicenseKey licKey = new PhysicalLicenseKey(licInfo.Feature, licInfo.Version);
                    IPhysicalLicense physLic = GetPhysicalLicense(licKey);
                    if (physLic == null)
                        continue;

                    // If this license is also alp-licensed, don't mess with its status
                    if (_licenseStorageCoordinator.IsLicensedByALP(licKey))
                        continue;

                    // The state changes at once on this thread; only the Notify(Expired) call is
                    // deferred to the thread pool.
                    physLic.State = PhysicalLicenseState.Expired;

                    Trace.WriteLineIf(LicenseHandler.DebugSwitch.TraceVerbose, string.Format("BundleAuthorizedLicenseCache.Validate() firing {0}.Notify(Expired)", physLic.Key), LicenseHandler.DebugSwitch.DisplayName);
                    this.QueueNotification(physLic, PhysicalLicenseEventType.Expired);
                }
            }
        }


        /// <summary>
        /// Polls every 100 ms until no notifications are pending or the timeout has elapsed. It
        /// returns true at once when none are pending; with a timeout of 0 it still sleeps once and
        /// checks once before returning.
        /// </summary>
        public bool WaitForNotifications(int timeoutSeconds)
        {
            if (_pendingNotifications.Count == 0)
                return true;

            bool complete = false;
            double timeoutSeconds_double = timeoutSeconds;
            DateTime startTime = DateTime.Now;
            TimeSpan elapsed = new TimeSpan();

            do
            {
                Thread.Sleep(100);

                if (_pendingNotifications.Count == 0)
                {
                    complete = true;
                    break;
                }

                elapsed = DateTime.Now - startTime;
            } while (elapsed.TotalSeconds < timeoutSeconds_double);

            Trace.WriteLineIf(LicenseHandler.DebugSwitch.TraceVerbose, string.Format("WaitForNotifications() returning {0} after {1} seconds", complete, elapsed.TotalSeconds.ToString("0.00")), LicenseHandler.DebugSwitch.DisplayName);

            return complete;
        }


        /// <summary>
        /// The id is recorded before the work item is queued, so WaitForNotifications already
        /// counts it as pending. The object array of id, license and event type is the state that
        /// FireNotification unpacks.
        /// </summary>
        private void QueueNotification(IPhysicalLicense physicalLicense, PhysicalLicenseEventType evtType)
        {
            int notificationId;

            // Keep track of what we're notifying on, so that if user decides we take too long, we can log it.
            lock (_pendingNotifications)
            {
                notificationId = _nextNotificationId++;
                _pendingNotifications.Add(notificationId, physicalLicense);
            }
            Trace.WriteLineIf(LicenseHandler.DebugSwitch.TraceVerbose, string.Format("BundleAuthorizedLicense notification #{0} queued: {1}, {2}", notificationId, physicalLicense.Key, evtType), LicenseHandler.DebugSwitch.DisplayName);

            ThreadPool.QueueUserWorkItem(new WaitCallback(FireNotification), new object[] { notificationId, physicalLicense, evtType });
        }


        /// <summary>
        /// Removes a finished notification so WaitForNotifications can see the count reach zero.
        /// </summary>
        private void MarkPendingNotificationComplete(int notificationId)
        {
            IPhysicalLicense physicalLicense = null;
            int pendingCount = 0;

            lock (_pendingNotifications)
            {
                if (_pendingNotifications.ContainsKey(notificationId))
                {
                    physicalLicense = _pendingNotifications[notificationId];
                    _pendingNotifications.Remove(notificationId);
                    pendingCount = _pendingNotifications.Count;
                }
            }
            Trace.WriteLineIf(LicenseHandler.DebugSwitch.TraceVerbose, string.Format("BundleAuthorizedLicense notification #{0} complete: {1}, remaining: {2}", notificationId, physicalLicense.Key, pendingCount), LicenseHandler.DebugSwitch.DisplayName);
        }


        /// <summary>
        /// Thread-pool callback. Without a readable id it cannot mark anything complete and just
        /// returns; with an id but a bad license or event type it marks the id complete so waiters
        /// are not held until timeout.
        /// </summary>
        private void FireNotification(object state)
        {
            if (state is object[])
            {
                object[] parms = state as object[];
                if (parms.Length < 3)
                {
                    return;
                }
                if (!(parms[0] is int))
                {
                    return;
                }
                int notificationId = (int)parms[0];

                if (! (parms[1] is IPhysicalLicense))
                {
                    MarkPendingNotificationComplete(notificationId);
                    return;
                }


                if (!(parms[2] is PhysicalLicenseEventType))
                {
                    MarkPendingNotificationComplete(notificationId);
                    return;
                }

                IPhysicalLicense physicalLicense = parms[1] as IPhysicalLicense;
                PhysicalLicenseEventType evtType = (PhysicalLicenseEventType)parms[2];

                try
                {
                    // Exceptions are caught and published rather than rethrown, since an exception
                    // escaping a thread-pool callback would end the process.
                    physicalLicense.Notify(evtType);
                }
                catch (Exception ex)
                {
                    string msg = string.Format("{0} while firing {1}.Notify({2})", ex.GetType().Name, physicalLicense.Feature, evtType);

                    // This is an asynchronous call, so we need to inform the user that there was a problem
                    SystemInternal.MessageLogger.Instance.PublishException(msg, ex);
                    Trace.WriteLine(string.Format("{0}:\nMessage:{1}\nStackTrace:\n{2}", 
                        msg, ex.Message, ex.StackTrace ), LicenseHandler.DebugSwitch.DisplayName);

                    if (ex.InnerException != null)
                    {
                        Trace.WriteLine(string.Format("Inner Message: {0}\nInner StackTrace:\n{1}", ex.InnerException.Message, ex.InnerException.StackTrace));
                    }
                }

                // Reached after both a successful and a failed Notify, so every queued id with
                // valid parts is removed.
                MarkPendingNotificationComplete(notificationId);
            }
        }


        /// <summary>
        /// Returns null when there is no coordinator, which makes both notice loops skip every
        /// entry.
        /// </summary>
        private IPhysicalLicense GetPhysicalLicense(PhysicalLicenseKey key)
        {
            if (_licenseStorageCoordinator == null)
                return null;
            return _licenseStorageCoordinator.GetPhysicalLicense(key);
        }


        /// <summary>
        /// Resets the derived tables and the hardware cache but keeps the leader list, the hardware
        /// table and pending notifications; it leaves the tables marked stale.
        /// </summary>
        private void Clear()
        {
            lock (_lockState)
            {
                _authorizedFeatures.Clear();
                _bundleEntryInfoLookup.Clear();
                _featureToKeyLookup.Clear();
                _authorizedByTable.Clear();
                _validationRequired = true;

                _authorizedHwLicensesCache = null;
                _authHwLicCacheIncludesModel = false;
                _authHwLicCacheTime = DateTime.MinValue;
            }
        }


        /// <summary>
        /// Lets callers trigger Validate, and so the state notices, without waiting for a query.
        /// </summary>
        public void NotifyOfChanges()
        {
            if (!_validationRequired)
                return;

            Validate();
        }


        /// <summary>
        /// Returns the keys used to identify the entries of the bundles
        /// </summary>
        /// <returns></returns>
        public PhysicalLicenseKey[] GetKeys()
        {
            // Keys come out in the lookup's sorted order and include entries that are not
            // authorized.
            if (_validationRequired)
                Validate();

            PhysicalLicenseKey[] result;
            lock (_lockState)
            {
                result = new PhysicalLicenseKey[_bundleEntryInfoLookup.Count];
                _bundleEntryInfoLookup.Keys.CopyTo(result, 0);
            }
            return result;
        }


        /// <summary>
        /// Get the key of the license that enables auth of this bundled license feature
        /// </summary>
        /// <param name="bundledLicEntryKey"></param>
        /// <returns>The license that auth's the requested bundled entry, or null</returns>
        public IPhysicalLicense GetAuthorizedBy(PhysicalLicenseKey bundledLicEntryKey)
        {
            // The recorded authorizer is returned even when the entry's flag is false; it is then
            // the first leader that listed the entry.
            if (bundledLicEntryKey == null)
                return null;
            if (_validationRequired)
                Validate();

            IPhysicalLicense result = null;
            lock (_lockState)
            {
                if (!_bundleEntryInfoLookup.ContainsKey(bundledLicEntryKey))
                    return null;
                PhysicalLicenseBundleEntryInfo info = _bundleEntryInfoLookup[bundledLicEntryKey];

                if (!_authorizedByTable.ContainsKey(info))
                    return null;
                result = _authorizedByTable[info];
            }
            return result;
        }


        /// <summary>
        /// Returns the AuthorizedLic enabling this HW feature, or null
        /// </summary>
        /// <param name="bundledLicEntryKey"></param>
        /// <returns></returns>
        public string GetAuthorizedAsHwBy(PhysicalLicenseKey bundledLicEntryKey)
        {
            // Uses only the hardware table from registration and never calls Validate. Leaders are
            // tried in registration order: a model-based leader gives the model number when the
            // model is valid and is otherwise skipped; any other leader gives its own key text
            // when licensed by ALP. Null when no leader qualifies.
            if (bundledLicEntryKey == null)
                return null;

            string result = null;
            lock (_lockState)
            {
                // Find the bundles (if any ) that enable this hardware license
                if (_hwBundledLicenseTable.ContainsKey(bundledLicEntryKey))
                {
                    foreach (IPhysicalLicense lic in _hwBundledLicenseTable[bundledLicEntryKey])
                    {
                        PhysicalLicenseKey key = lic.Key;

                        // Favor model-based licensing over LAN/ALP-based licensing...
                        if (lic.IsModelBasedBundle)
                        {
                            if (_licenseStorageCoordinator.ModelIsValid)
                            {
                                result = _licenseStorageCoordinator.ModelNumber;
                                break;
                            }
                            continue;
                        }

                        // ... otherwise see if this license is alp-licensed
                        if (_licenseStorageCoordinator.IsLicensedByALP(key))
                        {
                            result = key.ToString();
                            break;
                        }
                    }
                }
            }

            Trace.WriteLineIf(LicenseHandler.DebugSwitch.TraceVerbose, string.Format("BundleAuthorizedLicenseCache.GetAuthorizedAsHwBy({0}) returning {1}", bundledLicEntryKey, string.IsNullOrEmpty(result) ? "<null>" : result), LicenseHandler.DebugSwitch.DisplayName);

            return result;
        }


        /// <summary>
        /// Returns array of PhysicalLicenseKeys for any valid authed-as-hw licenses
        /// </summary>
        /// <param name="includeModelBasedAuthorizations"></param>
        /// <returns></returns>
        public PhysicalLicenseKey[] GetValidAuthorizedAsHwLicenses(bool includeModelBasedAuthorizations)
        {
            // Returns each hardware feature key for which at least one leader qualifies, with the
            // same rules as GetAuthorizedAsHwBy. Results are cached for 30 seconds per flag value;
            // for example, a call at 0 s builds, a call at 10 s with the same flag reuses, and a
            // call at 40 s or with the other flag rebuilds.
            List<PhysicalLicenseKey> validLicenses = new List<PhysicalLicenseKey>();

            lock (_lockState)
            {
                // The cache is also ignored while the tables are stale, although this method does
                // not itself call Validate.
                if (_authorizedHwLicensesCache != null && !_validationRequired &&
                    _authHwLicCacheIncludesModel == includeModelBasedAuthorizations &&
                    DateTime.Now.Subtract(_authHwLicCacheTime).TotalSeconds <= 30.0)
                {
                    validLicenses = _authorizedHwLicensesCache;
                    if (LicenseHandler.DebugSwitch.TraceVerbose && validLicenses.Count > 0)
                    {
                        Trace.WriteLineIf(LicenseHandler.DebugSwitch.TraceVerbose, string.Format(
                            "BundleAuthorizedLicenseCache.GetValidAuthorizedAsHwLicenses({0} model based) returning cached results",
                            includeModelBasedAuthorizations ? "include" : "exclude"), LicenseHandler.DebugSwitch.DisplayName);
                    }
                    // ToArray copies, so callers cannot alter the cached list.
                    return validLicenses.ToArray();
                }

                // Find the bundles (if any ) that enable this hardware license
                foreach (PhysicalLicenseKey physKey in _hwBundledLicenseTable.Keys)
                {
                    foreach (IPhysicalLicense lic in _hwBundledLicenseTable[physKey])
                    {
                        PhysicalLicenseKey key = lic.Key;

                        /////////////////////////////////////////////////////////////////////////
                        // Favor model-based licensing over LAN/ALP-based licensing...
                        /////////////////////////////////////////////////////////////////////////
                        if (lic.IsModelBasedBundle)
                        {
                            // Skipping only this leader lets a later ALP-licensed leader in the
                            // same list still qualify the key.
                            if (!includeModelBasedAuthorizations)
                            {
                                // User doesn't want to consider header-based licensing, so skip this license
                                // and move on to the next one.
                                continue;
                            }

                            if (_licenseStorageCoordinator.ModelIsValid)
                            {
                                // The break stops at the first qualifying leader, so each key is
                                // added at most once.
                                validLicenses.Add(physKey);
                                break;
                            }
                            continue;
                        }

                        /////////////////////////////////////////////////////////////////////////
                        // ... otherwise see if this license is alp-licensed
                        /////////////////////////////////////////////////////////////////////////
                        if (_licenseStorageCoordinator.IsLicensedByALP(key))
                        {
                            validLicenses.Add(physKey);
                            break;
                        }
                    }
                }

                // Keep track of what we cached and when
                _authorizedHwLicensesCache = validLicenses;
                _authHwLicCacheIncludesModel = includeModelBasedAuthorizations;
                _authHwLicCacheTime = DateTime.Now;

                if (LicenseHandler.DebugSwitch.TraceVerbose && validLicenses.Count > 0)
                {
                    Trace.WriteLineIf(LicenseHandler.DebugSwitch.TraceVerbose, string.Format(
                        "BundleAuthorizedLicenseCache.GetValidAuthorizedAsHwLicenses({0} model based) returning:",
                        includeModelBasedAuthorizations ? "include" : "exclude"), LicenseHandler.DebugSwitch.DisplayName );
                    foreach (PhysicalLicenseKey key in validLicenses)
                    {
                        Trace.WriteLineIf(LicenseHandler.DebugSwitch.TraceVerbose, "    " + key, LicenseHandler.DebugSwitch.DisplayName );
                    }
                }
            }
            return validLicenses.ToArray();
        }

        #endregion

        /// <summary>
        /// Marks a bundled license as installed by its authorizer and queues an Updated
        /// notification. It checks only that an authorizer is recorded, which GetAuthorizedBy
        /// returns even for unauthorized entries; FireEnabledNotices calls it only for entries that
        /// turned authorized.
        /// </summary>
        public void SetBundledLicenseState(IPhysicalLicense physicalLicense)
        {
            PhysicalLicenseKey key = physicalLicense.Key;

            // Find the license that auth's this hw license (if any)
            IPhysicalLicense authedBy = GetAuthorizedBy(key);
            if (authedBy != null)
            {
                // A license already carrying the prefix and Installed state keeps its fields, but
                // the notification below is still queued.
                if (!string.IsNullOrEmpty(physicalLicense.LicenseKey) && physicalLicense.LicenseKey.StartsWith(EnabledByText) && physicalLicense.State == PhysicalLicenseState.Installed)
                {
                    Trace.WriteLineIf(LicenseHandler.DebugSwitch.TraceVerbose, "Status already set, firing notification for PhysicalLicense: " + key, LicenseHandler.DebugSwitch.DisplayName);
                    // Fall through
                }
                else
                {
                    Trace.WriteLineIf(LicenseHandler.DebugSwitch.TraceVerbose, "Setting status for PhysicalLicense: " + key, LicenseHandler.DebugSwitch.DisplayName);
                    physicalLicense.ExpirationDate = authedBy.ExpirationDate;
                    // Written as the prefix followed by the authorizer's feature; this is what the
                    // check above looks for on a later call.
                    physicalLicense.LicenseKey = EnabledByText + authedBy.Feature;
                    physicalLicense.State = PhysicalLicenseState.Installed;
                }

                // Get applications to redisplay in order to reflect newly enabled state
                QueueNotification(physicalLicense, PhysicalLicenseEventType.Updated);
            }

        }

        #region IPhysicalLicenseProvider Members


        /// <summary>
        /// The bundle provider never lends licenses: checkout and checkin always return false and
        /// the checkout state is always NotAvailable.
        /// </summary>
        public bool AllowsCheckout { get { return false; } }

        /// <summary>
        /// Active means authorized here, by the same rules as IsValid.
        /// </summary>
        public bool IsActiveLicense(PhysicalLicenseKey licenseKey)
        {
            return IsValid(licenseKey);
        }

        /// <summary>
        /// Name is the text of the Bundle source value.
        /// </summary>
        public string Name { get { return ProviderSource.ToString(); } }

        public LicenseSourceEnum ProviderSource { get { return LicenseSourceEnum.Bundle; } }

        public bool TryCheckout(LicenseCommonInterfaces.PhysicalLicenseKey licenseKey) { return false; }

        public bool TryCheckin(LicenseCommonInterfaces.PhysicalLicenseKey licenseKey) { return false; }

        public PhysLicCheckoutState GetCheckoutState(LicenseCommonInterfaces.PhysicalLicenseKey licenseKey)
        {
            return PhysLicCheckoutState.NotAvailable;
        }

        #endregion

        #region IPhysicalLicenseProvider - IsValid methods

        /// <summary>
        /// Null info is not valid; otherwise the check is by its key.
        /// </summary>
        public bool IsValid(IPhysicalLicenseInfo licInfo)
        {
            if (licInfo == null)
                return false;

            return IsValid(licInfo.Key);
        }

        /// <summary>
        /// Null creation info is not valid; otherwise the check is by its key.
        /// </summary>
        public bool IsValid(IPhysicalLicenseCreationInfo createInfo)
        {
            if (createInfo == null)
                return false;

            return IsValid(createInfo.Key);
        }

        /// <summary>
        /// An empty feature is never valid; a blank or whitespace version becomes "*" before the
        /// key is built.
        /// </summary>
        public bool IsValid(string feature, string version)
        {
            if (string.IsNullOrEmpty(feature))
                return false;

            if (string.IsNullOrWhiteSpace(version))
                version = "*";

            var key = new PhysicalLicenseKey(feature, version);
            return IsValid(key);
        }

        /// <summary>
        /// A key with a specific version is checked against its single entry; a key matching any
        /// version is valid when any stored version of the feature is authorized.
        /// </summary>
        public bool IsValid(PhysicalLicenseKey key)
        {
            if (key == null)
                return false;

            if (_validationRequired)
                Validate();

            if (!key.MatchAnyVersion)
            {
                // Note that dictionary is searched by "feature::version" string (equals operator)
                if (!_bundleEntryInfoLookup.ContainsKey(key))
                    return false;

                // The entry found by key decides the result through its authorization flag.
                return IsValid(_bundleEntryInfoLookup[key]);
            }

            if (!_featureToKeyLookup.ContainsKey(key.Feature))
                return false;

            SortedSet<PhysicalLicenseKey> licKeysForFeature = _featureToKeyLookup[key.Feature];
            // Stops at the first authorized version, so the order of the set only affects how many
            // are checked.
            foreach (PhysicalLicenseKey licKey in licKeysForFeature)
            {
                if (IsValid(licKey))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Entries not listed by any registered leader are not valid.
        /// </summary>
        public bool IsValid(PhysicalLicenseBundleEntryInfo licInfo)
        {
            if (licInfo == null)
                return false;

            if (_validationRequired)
                Validate();

            bool result = false;
            lock (_lockState)
            {
                if (!_authorizedFeatures.ContainsKey(licInfo))
                    return false;

                result = _authorizedFeatures[licInfo];
            }
            return result;
        }

        /// <summary>
        /// True when any authorized entry matches the group through LicenseInfoBase.MatchesGroup;
        /// unauthorized matches are ignored.
        /// </summary>
        public bool IsValid(string groupId, GroupByEnum searchBy = GroupByEnum.All)
        {
            if (_validationRequired)
                Validate();

            lock (_lockState)
            {
                foreach (PhysicalLicenseBundleEntryInfo licInfo in _authorizedFeatures.Keys)
                {
                    if (LicenseInfoBase.MatchesGroup((IPhysicalLicenseId)licInfo, groupId, searchBy, null) && _authorizedFeatures[licInfo])
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Versions of authorized entries whose feature name equals the argument exactly; a blank
        /// feature gives an empty list without validating.
        /// </summary>
        public IEnumerable<string> GetLicenseVersions(string feature)
        {
            var licVersions = new List<string>();
            if (string.IsNullOrWhiteSpace(feature))
                return licVersions;

            if (_validationRequired)
                Validate();

            lock (_lockState)
            {
                foreach (PhysicalLicenseBundleEntryInfo licInfo in _authorizedFeatures.Keys)
                {
                    if (licInfo.Feature == feature && _authorizedFeatures[licInfo])
                    {
                        licVersions.Add(licInfo.Version);
                    }
                }
            }
            return licVersions;
        }

        /// <summary>
        /// Keys of authorized entries matching the group, in a sorted set so each key appears once;
        /// a blank group id gives an empty set.
        /// </summary>
        public IEnumerable<PhysicalLicenseKey> GetMatchingKeys(string groupId, GroupByEnum searchBy = GroupByEnum.All)
        {
            var keys = new SortedSet<PhysicalLicenseKey>();
            if (string.IsNullOrWhiteSpace(groupId))
                return keys;

            if (_validationRequired)
                Validate();

            lock (_lockState)
            {
                foreach (PhysicalLicenseBundleEntryInfo licInfo in _authorizedFeatures.Keys)
                {
                    if (LicenseInfoBase.MatchesGroup((IPhysicalLicenseId)licInfo, groupId, searchBy, null) && _authorizedFeatures[licInfo])
                    {
                        PhysicalLicenseKey key = new PhysicalLicenseKey(licInfo.Feature, licInfo.Version);
                        if (!keys.Contains(key))
                        {
                            keys.Add(key);
                        }
                    }
                }
            }
            return keys;
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// The flag is set first so later queries do not rebuild. A new delegate instance removes
        /// the handler because delegates compare equal by target and method. The leader list itself
        /// is kept.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            lock (_lockState)
            {
                foreach (IPhysicalLicense authorizingLicense in _authorizingLicenses)
                {
                    authorizingLicense.Changed -= new PhysicalLicenseChangeEventDelegate(AuthorizingLicense_Changed);
                }
            }
            Clear();
        }

        #endregion
    }

}
