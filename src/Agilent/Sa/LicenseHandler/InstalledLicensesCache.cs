using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

using Agilent.SA.LicenseCommonInterfaces;
using Keysight.Ccl.Licensing.Api.Full;
using Agilent.SA.LicenseHandlerInterfaces;
using Agilent.SA.SystemInternal;

namespace Agilent.SA.LicenseHandler
{
    // Checks attached at the tree note for each license check since
    //     ALP licenses are 'free', so there is no way to select indivual licenses
    //     for an instrument or transfer, they're always there.  This would confuse
    //     users if they're unable to see licenses that are installed.  So we need
    //     to always display all installed licenses for all ALP licenses.
    // Reworked as part of thread safety fixes - also handle the case where ALP has
    //     already been unitialized (i.e. bad sample app code) but already cached
    //     the list of licenses.
    internal class InstalledLicensesCache : IPhysicalLicenseSource, IPhysicalLicenseProvider
    {
        // For the ALD feature, it doesn't appear in the Agilent.SA.Ccl.Licensing.Api.Full.AgilentLicenseProvider
        public static readonly string AusLicenseFeature = "AUS";
        /// <summary>
        /// Every AUS license is indexed under this one fixed key no matter what version it reports,
        /// so lookups for AUS use this key and not the reported version.
        /// </summary>
        public static readonly PhysicalLicenseKey AusLicenseKey = new PhysicalLicenseKey(AusLicenseFeature, "1.000");

        private bool _alpInitialized;
        private object _stateLock = new object();
        private bool _alpDisposed = false;

        // The license strings are filled in from the ALD information that comes with the instruments
        // Don't make any assumptions about what GetInfoString() or SetInfoString() will have, it depends
        // on what version of instrument firmware we're dealing with.  It's not guaranteed to be the ALP
        // version!
        private SortedDictionary<PhysicalLicenseKey, string> _installedLicensesInfo = new SortedDictionary<PhysicalLicenseKey,string>();

        // This is the collection of all the licenses that are installed.  Each list of InstalledLicenses 
        // represent all versions of that license key that may be installed.  They may be valid or invalid.
        // Client code may ask for a specific version of a church license.  In that case, only licenses that
        // match that version will be in that list.  Or they may ask for a specific feature without a specific
        // version.  In that case, a list of all licenses for that feature are returned in this function.
        // This involves returning the list of all licenses that match the requested feature, regardless of version.
        // It makes getting a default version easier.
        private SortedDictionary<PhysicalLicenseKey, List<InstalledLicense>> _licenseKeys = null;
        // This is the collection of licenses by just feature.
        // If we attempt to convert a PhysicalLicenseKey to a string, we lose information about if it's for any
        // version or not.  As such, we need a whole different lookup table here by only the Feature.  For licensing
        // by feature, ALP is pretty quick - but we want a buffer in ALM to handle the case where ALP isn't properly
        // initialized, but we have a snapshot of the installed licenses available.
        private SortedDictionary<string, List<InstalledLicense>> _licensedFeatures = null;

        // AUS Latest Date
        private DateTime _ausLatestDate = DateTime.MinValue;

        /// <summary>
        /// Starts true so the constructor does the first load. It is set false only after a
        /// successful rebuild, and NotifyLicensesChanged sets it true again.
        /// </summary>
        private bool _needRefreshInstalledLicenses = true;
        private DateTime _lastNeedsRefreshWarning = DateTime.MinValue;
        /// <summary>
        /// Reports true only when a refresh is wanted and the provider is initialized and not yet
        /// disposed. Otherwise the cached snapshot is used and a throttled warning is traced.
        /// </summary>
        private bool NeedRefreshInstalledLicenses
        {
            get
            {
                if (!_needRefreshInstalledLicenses) return false;

                bool doRefresh = true;
                string message = string.Empty;
                if (!_alpInitialized)
                {
                    message = "ALP Licenses need refresh, but ALP has not been initialized - skipping refresh";
                    doRefresh = false;
                }
                if (_alpDisposed)
                {
                    message = "ALP Licenses need refresh, but ALP has already been disposed - skipping refresh";
                    doRefresh = false;
                }
                if (!doRefresh)
                {
                    // Only print this message every 30 seconds so it's not so spammy
                    if ((DateTime.UtcNow - _lastNeedsRefreshWarning).TotalSeconds > 30.0)
                    {
                        Trace.WriteLine(message, LicenseHandler.DebugSwitch.DisplayName);
                        _lastNeedsRefreshWarning = DateTime.UtcNow;
                    }
                    return false;
                }
                return true;
            }
            set
            {
                _needRefreshInstalledLicenses = value;
            }
        }


        /// <summary>
        /// The constructor tries to load right away. If the provider is not initialized it still
        /// builds empty arrays and indexes, so later lookups never see null collections.
        /// </summary>
        public InstalledLicensesCache(bool alpInitialized)
        {
            _alpInitialized = alpInitialized;
            // Always cache licenses, even if ALP hasn't been initialized yet - it's always available
            CacheInstalledLicenses();
        }

        private void CacheInstalledLicenses()
        {
            LicenseHandler.DiagTimer timer = LicenseHandler.DiagTimer.ConditionallyCreateTimer("Caching ALP Licenses", "", TraceLevel.Verbose);
            try
            {
                lock (_stateLock)
                {
                    // With no refresh possible, the first call sets up an empty license set. Later
                    // calls keep whatever snapshot is already there.
                    if (!NeedRefreshInstalledLicenses)
                    {
                        if (_installedLicenses == null)
                        {
                            _installedLicenses = new InstalledLicense[0];
                            _installedLicensesInfo.Clear();
                            CreateKeys(_installedLicenses);
                        }
                        return;
                    }

                    List<InstalledLicense> installedLicenses = new List<InstalledLicense>();

                    IEnumerable<AgilentLicense> alpLicensesInstalled = null;
                    try
                    {
                        alpLicensesInstalled = AgilentLicenseProvider.InstalledFeatureDefinitions();
                    }
                    catch (Exception e)
                    {
                        // If getting licenses from ALM fails to get any licenses, that could mean the service isn't 
                        // running, or some other communication problem.  But if we still have a valid last snapshot
                        // license list, we can safely continue to use that.
                        MessageLogger.Instance.PublishException("Error getting licenses from the Keysight License Service, continuing to use last valid snapshot", e);
                        // If the provider fails and a snapshot exists, the old snapshot stays and
                        // the refresh flag stays set. On a first load with no snapshot, the code
                        // falls through and builds an empty list instead.
                        if (_installedLicenses != null)
                        {
                            return;
                        }
                    }

                    if (alpLicensesInstalled != null)
                    {
                        LicenseHandler.DiagTimer validationTimer = LicenseHandler.DiagTimer.ConditionallyCreateTimer("Validate installed licenses", "");
                        foreach (AgilentLicense alpLicense in alpLicensesInstalled)
                        {
                            // Only licenses that pass LicenseIsValid enter the cache, so expired,
                            // remote and counted licenses are never indexed.
                            if (LicenseIsValid(alpLicense))
                                installedLicenses.Add(new InstalledLicense(alpLicense, GetAlpDisposed));
                        }
                        if (validationTimer != null) validationTimer.Stop();
                    }

                    // Reset before CreateKeys so the AUS date reflects only the licenses in this
                    // snapshot.
                    _ausLatestDate = DateTime.MinValue;
                    _installedLicenses = installedLicenses.ToArray<InstalledLicense>();
                    if (_installedLicenses == null) _installedLicenses = new InstalledLicense[0];

                    _installedLicensesInfo.Clear();
                    CreateKeys(_installedLicenses);

                    // Cleared only here, after the new array and indexes are in place.
                    NeedRefreshInstalledLicenses = false;
                }
            }
            finally
            {
                if (timer != null) timer.Stop("Count=" + _installedLicenses.Length.ToString());
            }
        }
        /// <summary>
        /// Accepts only licenses that are unexpired, not served remotely, and either usable locally
        /// or not counted. Counted licenses that are not usable locally are rejected because their
        /// checkout state elsewhere is unknown.
        /// </summary>
        bool LicenseIsValid(AgilentLicense alpLicense)
        {
            // if it's expired, it's not valid
            if (alpLicense.ExpirationDateAsDateTime <= DateTime.Now) return false;
            // if it's served from another computer, it's not valid.
            if (alpLicense.IsServedRemotely) return false;
            // if it's usable locally, it is definitely valid.  (since we don't care where it's served from)
            if (alpLicense.IsUsableLocally) return true;

            // At this point, we know about two parameters ... here are the rest of the settings
            // Not IsFeatureLicensed
            // Version >= requested version
            // Not IsExpired (which is already know because expired licenses are ignored upstairs)
            // 
            // Here are the possible combinations of those parameters
            // IsServedRemotely IsUsableLocally IsFeatureLicensed IsVersionLicensed IsExpired
            //              -              -                 *               *           -      (none, not that it matters)
            //              -              +                 -               -           *      Not valid
            //              -              +                 -               +           *      Valid    <-- This is the reserved license
            //              -              +                 +               -           *      Have one already checked out
            //              -              +                 +               +           *      License Held <-- this is maximum licenses already
            //              +              -                 -               -           *      Not Valid
            //              +              -                 -               +           *      INvalid
            //              +              -                 +               -           *      Checkout license
            //              +              -                 +               +           *      Checkout license
            //              +              +                 *               *           *      Checked out license

            // So it's really just the mirror of IsCountedLicense, but here are the simple ones that
            // don't involve checking other license conditions
            //              -              +                 -               +           *      Valid    <-- This is the reserved license
            //              +              -                 -               -           *      Not Valid
            //              +              -                 -               +           *      INvalid

            // So we can just check to see if it's neither of these
            if (alpLicense.IsCountedLicense) return false;

            // All the other conditions have various permutations of checking out, maximum licenses,
            // and are not locally served, so we cannot use those here, because we don't know what 
            // might be checked out someplace else.
            // These are not counted as valid at this part - but obviously, if the customer actually
            // checks out one of the licenses, we'll see a whole new set of the installed licenses in
            // the "installed" list and the accounting will get sorted out, and they might can them become
            // valid.
            return false;
        }

        public InstalledLicense[] GetInstalledLicenses()
        {
            if (NeedRefreshInstalledLicenses)
            {
                CacheInstalledLicenses();
            }
            return _installedLicenses;
        }

        /// <summary>
        /// Rebuilds the per-key and per-feature indexes and the key array in step with the licenses
        /// array, so _installedLicenseKeys[i] belongs to licenses[i]. Any existing dictionaries are
        /// appended to, not cleared.
        /// </summary>
        private void CreateKeys(InstalledLicense[] licenses)
        {
            if (_licenseKeys == null)
            {
                _licenseKeys = new SortedDictionary<PhysicalLicenseKey, List<InstalledLicense>>();
                _licensedFeatures = new SortedDictionary<string, List<InstalledLicense>>();
            }
            _installedLicenseKeys = new PhysicalLicenseKey[licenses.Length];
            string featureAccessingLicenses = null;
            for (int i = 0; i < licenses.Length; i++)
            {
                // AUS isn't handled correctly by ALP, because it doesn't have the correct feature and version.  
                // So we need to update the ALD information for those
                if (licenses[i].Feature.Equals(AusLicenseFeature, StringComparison.CurrentCultureIgnoreCase))
                {
                    _installedLicenseKeys[i] = AusLicenseKey;
                    featureAccessingLicenses = AusLicenseFeature; // We have some licenses cached by feature only, so keep track
                    SaveLatestAusDate(licenses[i]);
                }
                else
                {
                    _installedLicenseKeys[i] = new PhysicalLicenseKey(licenses[i].Feature, licenses[i].Version);
                    featureAccessingLicenses = licenses[i].Feature;
                }

                List<InstalledLicense> keylist = null;
                if (!_licenseKeys.ContainsKey(_installedLicenseKeys[i]))
                {
                    keylist = new List<InstalledLicense>();
                    _licenseKeys.Add(_installedLicenseKeys[i], keylist);
                }
                else
                {
                    keylist = _licenseKeys[_installedLicenseKeys[i]];
                }
                keylist.Add(licenses[i]);

                List<InstalledLicense> fealist = null;
                if (!_licensedFeatures.ContainsKey(featureAccessingLicenses))
                {
                    fealist = new List<InstalledLicense>();
                    _licensedFeatures.Add(featureAccessingLicenses, fealist);
                }
                else
                {
                    fealist = _licensedFeatures[featureAccessingLicenses];
                }
                fealist.Add(licenses[i]);
            }

            if (LicenseHandler.DebugSwitch.TraceVerbose)
            {
                // This is currently the only list we have a nice sorted list of the actual keys to work with, 
                // since _installedLicenseKeys is a direct match for the given list of installed licenses, which
                // could be in just about any order as a result of the ALP API.
                List<PhysicalLicenseKey> keys = new List<PhysicalLicenseKey>();
                foreach (PhysicalLicenseKey key in _licenseKeys.Keys)
                {
                    keys.Add(key);
                }
                keys.Sort();

                StringBuilder sb = new StringBuilder();
                sb.Append("List of installed (not yet validated) license keys:");
                for (int i = 0; i < keys.Count; i++)
                {
                    // Starts a new indented line every 8 keys (i = 0, 8, 16 and so on), so the
                    // trace stays readable.
                    if ((i & 0x07) == 0)
                    {
                        sb.Append("\n      ");
                    }
                    else
                    {
                        sb.Append(", ");
                    }
                    sb.Append(keys[i]);
                }
                Trace.WriteLine(sb, LicenseHandler.DebugSwitch.DisplayName);
            }
        }

        /// <summary>
        /// Turns an AUS version such as "202405.15" into 2024-05-15. A one-digit minor such as "3"
        /// becomes day 30, and a minor longer than two digits keeps only its first two.
        /// </summary>
        private void SaveLatestAusDate(InstalledLicense agilentLicense)
        {
            if (!agilentLicense.Feature.Equals(AusLicenseFeature, StringComparison.CurrentCultureIgnoreCase)) return;

            string[] versions = agilentLicense.Version.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);

            int yearMonth;
            // A major part that is not numeric leaves the latest date unchanged.
            if (!int.TryParse(versions[0], out yearMonth)) 
            {
                // Could be a string that can't even be converted to an int?
                return;
            }

            // The year/month is concatenated, so turn it back into its two separate components.
            int year = yearMonth / 100;
            int month = yearMonth % 100;
            int day = 1;    // default, assume just concatenated year.month

            if (versions.Length > 1)
            {
                string ausDayString = versions[1];

                // all the digits need to be considered - don't just rare one
                if (ausDayString.Length == 1) ausDayString = ausDayString + "0";

                // The AUS version format is YYYY.MMddd, so the minor version is the
                // "ddd" as the day of the month this update is release.
                // Need to clip to 2 characters, because the minor version can also
                // be a counter when there is more than one update to the AUS
                // in a given month.
                if (ausDayString.Length > 2) ausDayString = ausDayString.Substring(0, 2);  // Assumes growth to 3 digits, not growth to 3 decimal places

                // A minor part that does not parse gives day 0, which the DateTime constructor
                // then rejects.
                int.TryParse(ausDayString, out day);
            }

            DateTime ausDate = new DateTime(year, month, day);

            // There should normally be only one, but just in case there are two AUS licenses
            // (ie, and old one and a new one) they could indicate a different date, but we only
            // care about the leter.
            if (ausDate > _ausLatestDate)
            {
                if (LicenseHandler.DebugSwitch.TraceVerbose)
                {
                    Trace.WriteLine(string.Format("AUS date updated from {0} to {1}", _ausLatestDate.ToShortDateString(), ausDate.ToShortDateString()), LicenseHandler.DebugSwitch.DisplayName);
                }
                _ausLatestDate = ausDate;
            }
        }

        #region IPhysicalLicenseProvider

        private InstalledLicense[] _installedLicenses;

        private PhysicalLicenseKey[] _installedLicenseKeys;
        public PhysicalLicenseKey[] GetInstalledLicenseKeys()
        {
            if (NeedRefreshInstalledLicenses)
            {
                CacheInstalledLicenses();
            }
            return _installedLicenseKeys;
        }

        /// <summary>
        /// With an exact version, the key must match exactly. With MatchAnyVersion, any version of
        /// the feature counts. When validate is false, being present is enough, even if the license
        /// is invalid.
        /// </summary>
        public bool IsLicensed(PhysicalLicenseKey id, bool validate = true)
        {
            if (NeedRefreshInstalledLicenses)
            {
                CacheInstalledLicenses();
            }

            if (!id.MatchAnyVersion)
            {
                // We know exactly what version we're trying to get
                if (_licenseKeys.ContainsKey(id))
                {
                    if (!validate) return true;

                    // If we are validation, see if we have any that are valid
                    foreach (InstalledLicense license in _licenseKeys[id])
                    {
                        if (license.IsValid)
                            return true;
                    }
                }
            }
            else
            {
                // We can accept any version
                // So ignore the version and check the feature
                if (_licensedFeatures.ContainsKey(id.Feature))
                {
                    if (!validate) return true;

                    // If we are validation, see if we have any that are valid
                    foreach (InstalledLicense license in _licensedFeatures[id.Feature])
                    {
                        if (license.IsValid)
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// An empty version means any version. For AUS with a version, the check always uses the
        /// fixed AUS key and always validates, whatever validate was passed.
        /// </summary>
        public bool IsLicensed(string feature, string version, bool validate = true)
        {
            if (NeedRefreshInstalledLicenses)
            {
                CacheInstalledLicenses();
            }

            if (string.IsNullOrEmpty(version))
            {
                // They don't want a specific version, so check only by feature
                if (_licensedFeatures.ContainsKey(feature))
                {
                    if (!validate) return true;

                    // If we are validation, see if we have any that are valid
                    foreach (InstalledLicense license in _licensedFeatures[feature])
                    {
                        if (license.IsValid)
                            return true;
                    }
                }
                return false;
            }
            else if (feature.Equals(AusLicenseFeature, StringComparison.CurrentCultureIgnoreCase))
            {
                // FeatureProvider isn't handling AUS correctly, because they don't have a vesion number
                // that is accepted by ALP.  So we have rewritten the AUSInfo file to include a bogus version 
                // that matches any ALP version that's valid.
                return IsLicensed(AusLicenseKey, true);
            }
            else
            {
                // They want an explicit version, so check by that
                return IsLicensed(new PhysicalLicenseKey(feature, version), validate);
            }
        }


        public IEnumerable<string> GetLicenseVersions(string feature)
        {
            List<string> versions = new List<string>();

            // Versions are cached the same way as licenses, so if it needs to be refreshed, do it
            if (NeedRefreshInstalledLicenses)
            {
                CacheInstalledLicenses();
            }

            // The cache is refreshed before a blank feature returns its empty list.
            if (string.IsNullOrWhiteSpace(feature)) return versions;

            if (_licensedFeatures.ContainsKey(feature))
            {
                foreach (InstalledLicense lic in _licensedFeatures[feature])
                {
                    versions.Add(lic.Version);
                }
            }

            return versions;
        }

        /// <summary>
        /// The indexes are cleared at once, but the licenses array and key array are kept. Lookups
        /// by key or feature return not licensed until the next refresh rebuilds them.
        /// </summary>
        public void NotifyLicensesChanged()
        {
            lock (_stateLock)
            {
                NeedRefreshInstalledLicenses = true;
                _licenseKeys.Clear();
                _licensedFeatures.Clear();
            }
        }

        /// <summary>
        /// Info strings are cleared on every rebuild, so text set before a refresh is lost.
        /// </summary>
        public string GetInfoString(PhysicalLicenseKey id)
        {
            if (NeedRefreshInstalledLicenses)
            {
                CacheInstalledLicenses();
            }
            if (_installedLicensesInfo.ContainsKey(id))
            {
                return _installedLicensesInfo[id];
            }
            return string.Empty;
        }

        public void SetInfoString(PhysicalLicenseKey id, string info)
        {
            if (NeedRefreshInstalledLicenses)
            {
                CacheInstalledLicenses();
            }
            if (!_installedLicensesInfo.ContainsKey(id))
            {
                _installedLicensesInfo.Add(id, info);
            }
            else
            {
                _installedLicensesInfo[id] = info;
            }
        }

        // For one of the ALP licenses, this is a little more complicated.  We need to have the key
        // version to match, but if we don't give it back the latest license, then certain information
        // about the license will be screwed up, such as expiration dates
        public InstalledLicense GetLicense(PhysicalLicenseKey key)
        {
            InstalledLicense license = null;
            if (!key.MatchAnyVersion)
            {
                if (!IsLicensed(key))
                    return null;

                license = GetLatestValidVersion(_licenseKeys[key]);
            }
            else
            {
                license = GetLicense(key.Feature);
            }

            return license;
        }

        /// <summary>
        /// This overload does not refresh the cache or validate up front. It returns null when no
        /// entry for the feature is valid.
        /// </summary>
        public InstalledLicense GetLicense(string feature)
        {
            InstalledLicense license = null;
            if (_licensedFeatures.ContainsKey(feature))
            {
                license = GetLatestValidVersion(_licensedFeatures[feature]);
            }
            return license;
        }

        #endregion

        #region IPhysicalLicenseSource

        // Required for IPhysicalLicenseSeource
        public bool AllowsCheckout
        {
            get { return false; }
        }

        public bool IsActiveLicense(PhysicalLicenseKey licenseKey)
        {
            return IsLicensed(licenseKey);
        }

        public string Name
        {
            get { return ProviderSource.ToString(); }
        }

        public LicenseSourceEnum ProviderSource
        {
            get { return LicenseSourceEnum.ALP; }
        }

        public bool TryCheckout(PhysicalLicenseKey licenseKey)
        {
            return false;
        }
        public bool TryCheckin(PhysicalLicenseKey licenseKey)
        {
            return false;
        }

        public PhysLicCheckoutState GetCheckoutState(PhysicalLicenseKey licenseKey)
        {
            return PhysLicCheckoutState.Installed;
        }

        #endregion

        /// <summary>
        /// Picks the valid license with the latest version date, using the numeric version as the
        /// tie-breaker. Invalid entries are skipped, and the result is null if none are valid.
        /// </summary>
        private InstalledLicense GetLatestValidVersion(List<InstalledLicense> list)
        {
            if (list == null) return null;
            if (list.Count == 0) return null;

            InstalledLicense latestValidLic = null;
            DateTime latestDate = PhysicalLicenseVersion.DefaultVersionDate;
            double latestVersion = double.MinValue;

            foreach (InstalledLicense lic in list)
            {
                // We only want to consider valid licenses
                if (!lic.IsValid) continue;

                double latVer = PhysicalLicenseVersion.VersionStringToDouble(lic.Version);
                DateTime date = PhysicalLicenseVersion.VersionDoubleToDate(latVer);

                if (latestValidLic == null)
                {
                    latestValidLic = lic;
                    latestDate = date;
                    latestVersion = latVer;
                }
                else
                {
                    if (date > latestDate)
                    {
                        latestValidLic = lic;
                        latestDate = date;
                        latestVersion = latVer;
                    }
                    else if ((date == latestDate) && (latVer > latestVersion))
                    {
                        latestValidLic = lic;
                        latestDate = date;
                        latestVersion = latVer;
                    }
                }
            }

            return latestValidLic;
        }


        internal DateTime GetAusDate()
        {
            if (NeedRefreshInstalledLicenses)
            {
                CacheInstalledLicenses();
            }
            lock (_stateLock)
            {
                return _ausLatestDate;
            }
        }

        /// <summary>
        /// After this call, no refresh happens and no InstalledLicense calls the provider again.
        /// Validation relies only on results recorded earlier.
        /// </summary>
        internal void SetAlpDisposed()
        {
            _alpDisposed = true;
        }

        private bool GetAlpDisposed()
        {
            return _alpDisposed;
        }
    }
}
