using Agilent.SA.LicenseCommonInterfaces;
using Agilent.SA.LicenseHandlerInterfaces;
using Agilent.SA.PhysicalLicenseInterfaces;
using Agilent.SA.SystemApplication;
using Agilent.SA.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xsa.InstConfiguration;
using Xsa.SystemConfig;
using Agilent.SA.SystemInternal;

namespace Agilent.SA.LicenseHandler
{
    /// <summary>
    /// Caches service enabled licenses as needed to minimize disk reads which are needed to find all licenses applicable to the 
    /// given group ID.
    /// </summary>
    internal sealed class ServiceEnabledLicenseCache : IPhysicalLicenseSource
    {
        /// <summary>
        /// The number of bytes to use from the SHA1 computed hash.
        /// </summary>
        const int HashCodeSize = 20;

        /// <summary>
        /// Just the LicenseCoordinator - not the container LicenseHandler - since we don't need
        /// to get to that.
        /// </summary>
        IInstalledLicenseStorageCoordinator m_licenseStorageCoordinator;

        /// <summary>
        /// To facilitate the computation of license check keys.
        /// </summary>
        HMACSHA1 m_HMACSHA1;

        /// <summary>
        /// The value of the latest challenge, used to validate input for add or remove license.
        /// </summary>
        private uint m_latestChallengeCode = 0;

        /// <summary>
        /// The time of the latest challenge code generation.
        /// </summary>
        private DateTime m_latestChallengeCodeTime;

        /// <summary>
        /// A mask to minimize in-memory hiding.
        /// </summary>
        private static int m_keyMask = KeyMangler.GenericRandomSequence.Next();

        /// <summary>
        /// The timer period, in milliseconds.
        /// </summary>
        const int LicenseCheckInterval = 60000;

        /// <summary>
        /// Parts of a generic key to enhance security in revealing them.
        /// </summary>
        int[] m_keyIF = KeyMangler.MangleIntegers(MangledKeyConstants.Key1_IF, m_keyMask);
        /// <summary>
        /// The registry value that holds the whole saved set, with entries joined by
        /// RegistryLicenseSeparator.
        /// </summary>
        const string ServiceEnabledLicenseRegistryValueName = "Service";
        const char RegistryLicenseSeparator = ';';
        static readonly char[] RegistryLicenseSeparators = new[] { RegistryLicenseSeparator };
        const char ModifierClauseSeparator = '@';
        static readonly char[] ModifierClauseSeparators = new[] { ModifierClauseSeparator };
        byte[] m_keyBR = KeyMangler.MangleBytes(MangledKeyConstants.Key1_BR, m_keyMask);
        byte[] m_key = null;

        /// <summary>
        /// Information about service enabled licenses.  Keyed by the physical license key.
        /// </summary>
        SortedDictionary<PhysicalLicenseKey, ServiceEnabledLicenseInfo> m_licenses = new SortedDictionary<PhysicalLicenseKey, ServiceEnabledLicenseInfo>();
        DateTime m_lastRegistrySave = DateTime.Now;
        object m_lockObj = new object();
        bool m_disposed = false;

        /// <summary>A timer that periodically causes the service enabled licenses to be 
        /// checked to see if they've expired.</summary>
        Timer m_licenseCheckTimer = null;

        /// <summary>
        /// Creates a ServiceEnabledLicenseCache to persist and manage service enabled licenses.
        /// </summary>
        /// <param name="licStorageCoordinator"></param>
        /// <remarks>It's important that the client dispose of the created cache to avoid retaining licenses.</remarks>
        public ServiceEnabledLicenseCache(
            IInstalledLicenseStorageCoordinator licStorageCoordinator,
            int[] keyHI, byte[] keyBF, int keyMask)
        {
            // These are static, so every ServiceEnabledLicenseInfo shares the key pieces from the
            // most recently constructed cache.
            ServiceEnabledLicenseInfo.ExtKeyMask = keyMask;

            ServiceEnabledLicenseInfo.KeyBF = keyBF;
            ServiceEnabledLicenseInfo.KeyHI = keyHI;

            m_licenseStorageCoordinator = licStorageCoordinator;
            // A challenge exists from construction on, so a valid time window is always set before
            // the first validation.
            GenerateChallengeCode();
            
            DeMangleKeyPieces(keyHI, keyBF, keyMask);

            // This must follow DeMangleKeyPieces, which sets m_key. InstantiateSHA1 consumes m_key
            // and then clears it.
            InstantiateSHA1();
        }

        void DeMangleKeyPieces(int[] keyHI, byte[] keyBF, int keyMask)
        {
            List<object> keyPieces = new List<object>();
            keyPieces.Add(KeyMangler.MangleIntegers(keyHI, keyMask));       //first argument is the integer part of the key.
            keyPieces.Add(KeyMangler.MangleIntegers(m_keyIF, m_keyMask));
            keyPieces.Add(KeyMangler.MangleBytes(m_keyBR, m_keyMask));
            keyPieces.Add(KeyMangler.MangleBytes(keyBF, keyMask));   //fourth argument is the byte part of the key.
            keyPieces.Add(MangledKeyConstants.Key1_IR);
            // The combined key is stored masked with this instance's mask and unmasked again in
            // InstantiateSHA1.
            m_key = KeyMangler.MangleBytes(KeyDemangler.DemangleKey(keyPieces), m_keyMask);
        }

        void InstantiateSHA1()
        {
            AssertUtil.DebugAssert("Must have a key to instantiate the SHA1 algorithm", m_key != null);
            // The key is kept masked with m_keyMask and unmasked only here when handed to
            // HMACSHA1. It is cleared right after, so only the HMAC instance holds it.
            m_HMACSHA1 = new HMACSHA1(KeyMangler.MangleBytes(m_key, m_keyMask));
            m_key = null;
        }

        /// <summary>
        /// Generates and returns a random number to use in a challenge-response validation scheme.
        /// </summary>
        /// <returns>A random number generated by this software.</returns>
        public uint GenerateChallengeCode()
        {
            // The timestamp starts the 12-hour window that ValidateAuhorizationCode allows for
            // answering this challenge.
            m_latestChallengeCodeTime = DateTime.Now;
            // The range is 1 to Int32.MaxValue - 1, so a challenge is never 0 and the assertion in
            // GenerateAuthCode holds. Each call replaces the previous challenge, so any
            // authorization code computed for an earlier challenge stops matching.
            m_latestChallengeCode = (uint)KeyMangler.GenericRandomSequence.Next(1, Int32.MaxValue);
            return m_latestChallengeCode;
        }

        /// <summary>
        /// Determines if a license authorization code is valid.
        /// </summary>
        /// <param name="authCode">The authorization code being evaluated.</param>
        /// <returns>True if valid.  Valid authorization codes are based on the latest challenge code, which is only valid for 12 hours.</returns>
        private bool ValidateAuhorizationCode(uint authCode)
        {
            // an authorization code can be valid only for a period of 12 hours after the challenge is generated
            if ((DateTime.Now - m_latestChallengeCodeTime).TotalHours > 12)
                return false;

            // Only the latest challenge is checked. An answer to an older challenge fails even
            // inside the time window.
            return authCode == GenerateAuthCode(m_latestChallengeCode);
        }

        /// <summary>
        /// Generates an authorization code given a challenge code.
        /// </summary>
        /// <param name="challenge"></param>
        /// <returns></returns>
        private uint GenerateAuthCode(uint challenge)
        {
            string serialNumber = SystemInfo.SerialNumber;
            string modelNumber = SystemInfo.ModelNumber;
            AssertUtil.DebugAssert("Challenge cannot be 0", challenge != 0);
            
            // The challenge is zero-padded to ten digits, so challenge 42 hashes as "0000000042".
            // Ten digits hold any uint, and model, serial and padding must match the field
            // application's formatting exactly.
            string msg = String.Format("{0},{1},{2:0000000000}", modelNumber, serialNumber, challenge);
            byte[] hashSHA1 = m_HMACSHA1.ComputeHash(ToByteArray(msg));

            // get the authcode from the computed hash
            uint authCode = 0;

            // The authorization code is the last four bytes of the 20-byte HMAC (indexes 16 to
            // 19), packed big-endian: bytes 0x12, 0x34, 0x56, 0x78 give 0x12345678. Changing the
            // byte range or the shift order changes every code the field application expects.
            for (int i = 16; i < HashCodeSize; i++)
            {
                authCode |= ((uint)hashSHA1[i]) << ((19 - i) * 8);
            }
            return authCode;
        }

        /// <summary>
        /// Converts a text string to a byte array.
        /// </summary>
        /// <param name="text">The text to convert.</param>
        /// <returns>A byte array that contains the binary representation of the text being converted.</returns>
        private byte[] ToByteArray(string text)
        {
            byte[] res = new byte[text.Length];
            for (int i = 0; i < text.Length; i++)
            {
                // Each character maps to one byte. Convert.ChangeType throws OverflowException for
                // any character above 255, so model and serial numbers must stay single-byte text.
                res[i] = (byte)Convert.ChangeType(text[i], typeof(byte));
            }
            return res;
        }


        /// <summary>
        /// Enum for the result of add license request.
        /// </summary>
        internal enum LicenseActionResult : int
        {
            NoChange = 0,
            Success,
            FailedAuthentication,
            AlreadyLicensed
        }

        /// <summary>
        /// Adding a license from a physical license is not supported; the request always fails authentication.
        /// </summary>
        /// <param name="physicalLicense">The physicalLicense that identifies the license to add.</param>
        /// <param name="password">The requested password.</param>
        /// <param name="modifiers">A string with modifier="value" pairs.</param>
        internal LicenseActionResult AddLicense(IPhysicalLicense physicalLicense, string password, string modifiers)
        {
            // Adding through a physical license and password always fails authentication. Only the
            // challenge-response overload can add.
            return LicenseActionResult.FailedAuthentication;
        }
        
        /// <summary>
        /// Request to add a license by providing a feature name, version, and authorization code from the challenge to the challenge given by GetLicenseAuthCode.
        /// </summary>
        /// <param name="feature">The feature requested.</param>
        /// <param name="version">The version string requested as a floating point number in string form, such as "2.400", excluding the name of the feature.</param>
        /// <param name="authCode">The authorization code, which is validated against the challenge and is generated by the field application in response to the challenge given by the GetLicenseAuthCode.</param>
        /// <param name="modifiers">A string with modifier="value" pairs generated for the oem.  For customer use always specify null here.</param>
        internal LicenseActionResult AddLicense(string feature, string version, uint authCode, string modifiers)
        {
            // A blank version defaults to "1.000" for adds. RemoveLicense has no such default.
            if (String.IsNullOrWhiteSpace(version))
                version = "1.000";
            PhysicalLicenseKey key = new PhysicalLicenseKey(feature, version);
            if (!ValidateAuhorizationCode(authCode))
            {
                if (LicenseHandler.DebugSwitch.TraceWarning)
                     Trace.WriteLine(String.Format("ServiceEnabledLicenses.AddLicense({0}) invalid authorization code: {1}", key, authCode),
                            LicenseHandler.DebugSwitch.DisplayName);
                return LicenseActionResult.FailedAuthentication;
            }

            LicenseActionResult lres = AddLicense(key, false, modifiers);
            return lres;
        }

        /// <summary>
        /// Adds a license  to the cache.
        /// </summary>
        /// <param name="key">Key of the license to add.</param>
        /// <param name="modifiers">An optional string containing modifer="value" pairs to recognized modifiers.</param>
        /// <param name="addAsIs">true if  to add the license without status change.</param>
        private LicenseActionResult AddLicense(PhysicalLicenseKey key, bool addAsIs, string modifiers = null)
        {
            ServiceEnabledLicenseInfo sel = null;
            LicenseActionResult res = LicenseActionResult.NoChange;
            lock (m_lockObj)
            {
                // Installed (ALS) or bundle licenses take precedence. A service entry for the same
                // key is dropped and reported as AlreadyLicensed. If no such entry existed the
                // result is NoChange.
                if (IsAlreadyLicensed(key))
                {
                    if (m_licenses.ContainsKey(key))
                    {
                        //clients may have no knowledge of installe licenses, their assumption of unlicensed may result in request for license to be added. If already licensed, the request has to be ignore, since it can be simply for licensing features with specific version.
                        m_licenses.Remove(key);
                        res = LicenseActionResult.AlreadyLicensed;
                    }
                    if (LicenseHandler.DebugSwitch.TraceInfo)
                    {
                        Trace.WriteLine(String.Format("ServiceEnabledLicenses.AddLicense({0}) already licensed by ALS, no add required", key),
                            LicenseHandler.DebugSwitch.DisplayName);
                    }
                    //already licensed by ALS or has bundle. Do not try to add it as a service enabled license.
                    return res;
                }

                if (m_licenses.ContainsKey(key))
                {
                    sel = m_licenses[key];
                    // With addAsIs set (used when recalling from the registry), an existing entry
                    // keeps its status and a missing key is not created, so the result stays
                    // NoChange.
                    if (!addAsIs)
                    {
                        ServiceEnabledLicenseInfo newInfo = new ServiceEnabledLicenseInfo(key, modifiers);
                        res = sel.Update(newInfo);
                    }
                }
                else if (!addAsIs)
                {
                    sel = new ServiceEnabledLicenseInfo(key, modifiers);
                    m_licenses.Add(key, sel);
                    res = LicenseActionResult.Success;
                }
            }
            // Saving and starting the timer happen outside the lock. SaveToRegistry and
            // StartTimerIfNeeded take m_lockObj themselves.
            if (res != LicenseActionResult.NoChange)
            {
                SaveToRegistry();
                StartTimerIfNeeded();
            }

            // just in case it is needed to update the management information
            m_licenseStorageCoordinator.UpdatePhysicalLicenseList(key);

            // The physical license state and notification are pushed even when nothing changed, so
            // recalled licenses reach their physical licenses.
            IPhysicalLicense physLicense = GetPhysicalLicense(key);
            if (physLicense != null)
            {
                SetLicenseState(sel, physLicense);
            }

            if (LicenseHandler.DebugSwitch.TraceInfo)
            {
                Trace.WriteLine(String.Format("ServiceEnabledLicenses.AddLicense() added: {0}", sel.ToString()),
                    LicenseHandler.DebugSwitch.DisplayName);
            }

            return res;
        }

        internal LicenseActionResult RemoveLicense(IPhysicalLicense physicalLicense, string password)
        {
            // Removing through a physical license and password always fails authentication. Only
            // the challenge-response overload can remove.
            return LicenseActionResult.FailedAuthentication;
        }

        /// <summary>
        /// Attempts to remove a specified license.
        /// </summary>
        /// <param name="feature">The feature to remove.</param>
        /// <param name="version">The version to remove.</param>
        /// <param name="authCode">The authorization code, which is validated against the latest challenge.</param>
        internal LicenseActionResult RemoveLicense(string feature, string version, uint authCode)
        {
                LicenseActionResult res = LicenseActionResult.NoChange;
                PhysicalLicenseKey key = new PhysicalLicenseKey(feature, version);
                // Removal requires the same current challenge and 12-hour window as adding.
                if (!ValidateAuhorizationCode(authCode))
                {
                    if (LicenseHandler.DebugSwitch.TraceWarning)
                         Trace.WriteLine(String.Format("ServiceEnabledLicenses.RemoveLicense({0}) invalid authorization code: {1}", key, authCode),
                                LicenseHandler.DebugSwitch.DisplayName);
                    return LicenseActionResult.FailedAuthentication;
                }

                res = RemoveLicense(key);
                return res;
        }

        private LicenseActionResult RemoveLicense(PhysicalLicenseKey key)
        {
            DateTime now = DateTime.Now;
            ServiceEnabledLicenseInfo licInfo = null;
            lock (m_lockObj)
            {
                if (!m_licenses.ContainsKey(key))
                {
                    return LicenseActionResult.NoChange;
                }

                licInfo = m_licenses[key];
                m_licenses.Remove(key);
                // The expiration is clamped to now, so the reset physical license shows when it
                // was removed rather than its former future date.
                if (licInfo.ExpirationDate > now)
                    licInfo.ExpirationDate = now;
            }

            // The entry is already gone, so the saved set no longer includes it. The timer stops
            // once nothing is left to expire.
            SaveToRegistry();
            if (m_licenses.Count == 0)
                StopTimer();

            IPhysicalLicense physLicense = GetPhysicalLicense(key);
            if (physLicense != null)
            {
                ResetLicenseState(licInfo, physLicense, true);
            }

            if (LicenseHandler.DebugSwitch.TraceInfo)
            {
                Trace.WriteLine(String.Format("ServiceEnabledLicenses.RemoveLicense() removed: {0}", licInfo.ToString()),
                    LicenseHandler.DebugSwitch.DisplayName);
            }

            return LicenseActionResult.Success;
        }

        /// <summary>
        /// Gets the actual physical license corresponding to a key.
        /// </summary>
        /// <param name="key">The key that identifies the physical license.</param>
        /// <returns>The physical  license corresponsing to the key or null if the license is not found.</returns>
        IPhysicalLicense GetPhysicalLicense(PhysicalLicenseKey key)
        {
            // Without a coordinator there is no physical license to update, so callers skip the
            // state change.
            if (m_licenseStorageCoordinator == null)
                return null;

            return m_licenseStorageCoordinator.GetPhysicalLicense(key);
        }

        /// <summary>
        /// Gets the authorized license keys that are cached by this license cache.
        /// </summary>
        /// <returns>An array of PhysicalLicenseKey structures that represent the licenses cached by this license cache.</returns>
        public PhysicalLicenseKey[] GetAuthorizedKeys()
        {
            List<PhysicalLicenseKey> keys = new List<PhysicalLicenseKey>();
            DateTime now = DateTime.Now;
            lock (m_lockObj)
            {
                foreach (PhysicalLicenseKey key in m_licenses.Keys)
                {
                    ServiceEnabledLicenseInfo licInfo = m_licenses[key];
                    // Entries past their expiration date are left out even if the timer has not
                    // removed them yet.
                    if (licInfo.ExpirationDate > now)
                    {
                        keys.Add(licInfo.Key);
                    }
                }
            }
            return keys.ToArray();
        }

        /// <summary>
        /// Gets the expiration date for a particular key.
        /// </summary>
        /// <param name="key">The key that identifies the physical license.</param>
        /// <returns>A DateTime structure containing the expiration date of the  license.  If the  license does not exist, a value of yesterday is returned.</returns>
        public DateTime GetExpirationDate(PhysicalLicenseKey key)
        {
            ServiceEnabledLicenseInfo licInfo = FindLicense(key);
            if (licInfo == null)
                return DateTime.Now.Subtract(new TimeSpan(24, 0, 0));

            return licInfo.ExpirationDate;
        }

        public bool IsLicensed(string groupId, GroupByEnum searchBy = GroupByEnum.Default)
        {
            lock (m_lockObj)
            {
                foreach (PhysicalLicenseKey key in m_licenses.Keys)
                {
                    ServiceEnabledLicenseInfo licInfo = m_licenses[key];
                    // Only entries that both match the group and are still valid count as
                    // licensed.
                    if (licInfo.MatchesGroup(groupId, searchBy) && licInfo.IsValid)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Determines if a specified physical license is owned by this license cache.
        /// </summary>
        /// <param name="createInfo">The license to test.</param>
        /// <returns>true if the license is owned by this cache.</returns>
        public bool IsLicensed(IPhysicalLicenseCreationInfo createInfo)
        {
            return IsLicensed(createInfo.Key);
        }

        /// <summary>
        /// Determines if a specified physical license is owned by this license cache.
        /// </summary>
        /// <param name="physicalLicense">The license to test.</param>
        /// <returns>true if the license is owned by this cache.</returns>
        public bool IsLicensed(IPhysicalLicense physicalLicense)
        {
            return IsLicensed(physicalLicense.Key);
        }

        public bool IsLicensed(PhysicalLicenseKey key)
        {
            ServiceEnabledLicenseInfo licInfo = FindLicense(key);
            if (licInfo == null)
                return false;
            return licInfo.IsValid;
        }

        public bool IsLicensed(string feature, string version)
        {
            PhysicalLicenseKey key = new PhysicalLicenseKey(feature, version);
            return IsLicensed(key);
        }

        /// <summary>
        /// Returns true if the physical license is already licensed by regular license or the license is available from the bundle.
        /// </summary>
        /// <param name="key"></param>
        private bool IsAlreadyLicensed(PhysicalLicenseKey key)
        {

            // Licensed via a .lic file or SIRLD or if there is an active bundle, then the physical license cannot be service enabled
            // and must behave as it would normally with respect to the operating state.
            if (m_licenseStorageCoordinator.IsLicensedByALP(key))
                return true;

            return m_licenseStorageCoordinator.IsLicensedByBundle(key);
        }
        
        public IEnumerable<string> GetLicenseVersions(string feature)
        {
            List<string> versions = new List<string>();
            if (String.IsNullOrWhiteSpace(feature))
                return versions;

            lock (m_lockObj)
            {
                foreach (PhysicalLicenseKey key in m_licenses.Keys)
                {
                    // Versions are returned for every entry of the feature, including ones not yet
                    // removed after expiring.
                    if (key.Feature == feature)
                    {
                        versions.Add(key.VersionText);
                    }
                }
            }
            return versions;
        }

        public IEnumerable<PhysicalLicenseKey> GetMatchingKeys(string groupId, GroupByEnum searchBy = GroupByEnum.Default)
        {
            // A SortedSet gives the keys in sorted order without duplicates.
            SortedSet<PhysicalLicenseKey> keys = new SortedSet<PhysicalLicenseKey>();
            lock (m_lockObj)
            {
                foreach (PhysicalLicenseKey key in m_licenses.Keys)
                {
                    ServiceEnabledLicenseInfo licInfo = m_licenses[key];
                    if (licInfo.MatchesGroup(groupId, searchBy) && licInfo.IsValid)
                    {
                        if (! keys.Contains(key))
                            keys.Add(key);
                    }
                }
            }
            return keys;
        }

        /// <summary>
        /// Sets the status of a physical license if it is held by this cache.
        /// </summary>
        /// <param name="physicalLicense"></param>
        public void SetLicenseState(IPhysicalLicense physicalLicense)
        {
            PhysicalLicenseKey key = physicalLicense.Key;
            // Only licenses held by this cache are updated. Others are left to their own source.
            if (m_licenses.ContainsKey(key))
            {
                SetLicenseState(m_licenses[key], physicalLicense);
            }
        }

        /// <summary>
        /// Sets the status of a specified license.
        /// </summary>
        /// <param name="licInfo">The license to set the status of.</param>
        /// <param name="physicalLicense">The license to receive the status.  When complete, the PhysicalLicense will be marked as checked out (in).</param>
        private void SetLicenseState(ServiceEnabledLicenseInfo licInfo, IPhysicalLicense physicalLicense)
        {
            Trace.WriteLineIf(LicenseHandler.DebugSwitch.TraceVerbose, "Setting status for PhysicalLicense: " + licInfo.Key, LicenseHandler.DebugSwitch.DisplayName);
            physicalLicense.ExpirationDate = licInfo.ExpirationDate.ToString();
            physicalLicense.LicenseKey = "Agilent Service Authorized";
            // Only a CheckedIn info state maps to CheckedIn. Every other checkout state is shown
            // as CheckedOut.
            physicalLicense.State = licInfo.GetCheckoutState() == PhysLicCheckoutState.CheckedIn ? PhysicalLicenseState.CheckedIn : PhysicalLicenseState.CheckedOut;
            FireNotification(physicalLicense, PhysicalLicenseEventType.ServiceEnabledLicense);
        }

        private void ResetLicenseState(ServiceEnabledLicenseInfo licInfo, IPhysicalLicense physicalLicense, bool removed)
        {
            // While an installed or bundle license covers the key, its physical license state
            // belongs to that source and is left untouched.
            if (IsAlreadyLicensed(licInfo.Key))
            {
                Trace.WriteLineIf(LicenseHandler.DebugSwitch.TraceVerbose, "ServiceEnabledLicense: Licensed by ALS or Bundle, no need to reset PhysicalLicense state: " + licInfo.Key, LicenseHandler.DebugSwitch.DisplayName);
                return;
            }
            Trace.WriteLineIf(LicenseHandler.DebugSwitch.TraceVerbose, "Resetting status for PhysicalLicense: " + licInfo.Key, LicenseHandler.DebugSwitch.DisplayName);
            physicalLicense.ExpirationDate = licInfo.ExpirationDate.ToString();
            physicalLicense.LicenseKey = String.Empty;
            // Removal reports NotInUse and Removed. The timer path reports Expired.
            physicalLicense.State = removed ? PhysicalLicenseState.NotInUse : PhysicalLicenseState.Expired;
            FireNotification(physicalLicense, removed ? PhysicalLicenseEventType.Removed : PhysicalLicenseEventType.Expired);
        }

        private void FireNotification(IPhysicalLicense physicalLicense, PhysicalLicenseEventType eventType)
        {
            try
            {
                // Listener failures are logged and swallowed, so one failing handler cannot abort
                // an add, removal or expiry pass.
                physicalLicense.Notify(eventType);
            }
            catch (Exception ex)
            {
                string msg = string.Format("{0} while firing {1}.Notify({2})", ex.GetType().Name, physicalLicense.Feature, eventType);
                MessageLogger.Instance.PublishException(msg, ex);
                Trace.WriteLine(string.Format("{0}:\nMessage:{1}\nStackTrace:\n{2}", msg, ex.Message, ex.StackTrace), LicenseHandler.DebugSwitch.DisplayName);
                if (ex.InnerException != null)
                {
                    Trace.WriteLine(string.Format("Inner Message: {0}\nInner StackTrace:\n{1}", ex.InnerException.Message, ex.InnerException.StackTrace));
                }
            }
        }

        /// <summary>
        /// Starts the licensee checkout timer if it hasn't already been started.
        /// </summary>
        void StartTimerIfNeeded()
        {
            lock (m_lockObj)
            {
                if (m_licenseCheckTimer != null)
                    return;
                Trace.WriteLineIf(LicenseHandler.DebugSwitch.TraceVerbose, "Starting Service Enabled License Check Timer", LicenseHandler.DebugSwitch.DisplayName);
                // Ticks come every 60000 ms (one minute), with the first tick one minute after
                // start. The timer is created only once and is reset to null by StopTimer.
                m_licenseCheckTimer = new Timer(OnLicenseCheckTick, null, LicenseCheckInterval, LicenseCheckInterval);
            }
        }

        /// <summary>
        /// Stops the license checkout timer if it is running.
        /// </summary>
        void StopTimer()
        {
            lock (m_lockObj)
            {
                if (m_licenseCheckTimer != null)
                {
                    Trace.WriteLineIf(LicenseHandler.DebugSwitch.TraceVerbose, "Stopping Service Enabled License Check Timer", LicenseHandler.DebugSwitch.DisplayName);
                    // The callback is disabled before disposal, so no further ticks are queued.
                    m_licenseCheckTimer.Change(-1, -1);
                    m_licenseCheckTimer.Dispose();
                    m_licenseCheckTimer = null;
                }

            }
        }

        /// <summary>
        /// Event handler that is called by the license checkout timer.  This event checks to see if configured time out has expired.
        /// </summary>
        /// <param name="state"></param>
        private void OnLicenseCheckTick(object state)
        {
            bool save = false;
            List<ServiceEnabledLicenseInfo> expiredLicenses = new List<ServiceEnabledLicenseInfo>();
            lock (m_lockObj)
            {
                foreach (ServiceEnabledLicenseInfo licInfo in m_licenses.Values)
                {
                    if (licInfo.CheckForJustExpired())
                    {
                        expiredLicenses.Add(licInfo);
                        save = true;
                        if (LicenseHandler.DebugSwitch.TraceInfo)
                        {
                            Trace.WriteLine(String.Format("ServiceEnabledLicenses.OnLicenseCheckTick() expired: {0}", licInfo.ToString()),
                            LicenseHandler.DebugSwitch.DisplayName);
                        }
                    }
                }

                // Expired entries are collected first and removed in a second loop, because a
                // SortedDictionary cannot be modified while being enumerated.
                foreach (ServiceEnabledLicenseInfo expiredInfo in expiredLicenses)
                {
                    if (m_licenses.ContainsKey(expiredInfo.Key))
                        m_licenses.Remove(expiredInfo.Key);
                    
                    IPhysicalLicense physLicense = m_licenseStorageCoordinator.GetPhysicalLicense(expiredInfo.Key);
                    if (physLicense != null)
                        ResetLicenseState(expiredInfo, physLicense, false);
                }
            }

            if (m_licenses.Count == 0)
                StopTimer();

            // Besides saving on expiry, the set is rewritten at least every two hours of timer
            // ticks.
            if (save || (DateTime.Now - m_lastRegistrySave).TotalHours > 2)
            {
                SaveToRegistry();
            }
        }

        /// <summary>
        /// Retrieves the gathered licenses from the registry
        /// </summary>
        internal void RecallFromRegistry()
        {
            bool save = false;
            List<PhysicalLicenseKey> addedLicenseKeys = new List<PhysicalLicenseKey>();
            lock (m_lockObj)
            {
                string compressedLicenses;
                if (RegHelper.TryGetKeyValue(RegistryKeys.SystemConfigAppSettings, ServiceEnabledLicenseRegistryValueName, out compressedLicenses))
                {
                    try
                    {
                        // Entries are separated by ';'. Empty, unparsable and already expired
                        // entries are skipped, and the rewrite that follows drops them from the
                        // registry.
                        string[] elements = compressedLicenses.Split(RegistryLicenseSeparators, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string element in elements)
                        {
                            if (String.IsNullOrEmpty(element))
                            {
                                continue;
                            }
                            ServiceEnabledLicenseInfo licInfo = ServiceEnabledLicenseInfo.ParseRegistryFormat(element);
                            if (licInfo == null)
                            {
                                continue;
                            }
                            licInfo.CheckForJustExpired();
                            if (!licInfo.IsValid)
                            {
                                save = true;
                            }
                            else if (m_licenses.ContainsKey(licInfo.Key))
                            {
                                // For a duplicate key, the later expiration date wins.
                                if (m_licenses[licInfo.Key].ExpirationDate < licInfo.ExpirationDate)
                                {
                                    m_licenses[licInfo.Key].ExpirationDate = licInfo.ExpirationDate;
                                }
                            }
                            else
                            {
                                m_licenses.Add(licInfo.Key, licInfo);
                                addedLicenseKeys.Add(licInfo.Key);
                            }
                        }
                    }
                    catch
                    {
                        // After an exception, entries not yet read are not in the dictionary. The
                        // save then writes only what was loaded before the failure.
                        save = true;
                    }
                }
            }
            if (save)
                SaveToRegistry();

            // Recalled keys are pushed outside the lock through the as-is add path. This keeps
            // their status and updates the coordinator and the physical license state.
            foreach (PhysicalLicenseKey key in addedLicenseKeys)
            {
                AddLicense(key, true);
            }
            StartTimerIfNeeded();
        }

        /// <summary>
        /// Saves the application gathered licenses to the registry
        /// </summary>
        internal void SaveToRegistry()
        {
            lock (m_lockObj)
            {
                StringBuilder sb = new StringBuilder();
                foreach (ServiceEnabledLicenseInfo licInfo in m_licenses.Values)
                {
                    if (sb.Length > 0)
                        sb.Append(RegistryLicenseSeparator);
                    sb.Append(licInfo.ToRegistryFormat());
                }

                // An empty set writes an empty string. The value is always overwritten, never
                // deleted.
                RegHelper.SetKeyValue(RegistryKeys.SystemConfigAppSettings, ServiceEnabledLicenseRegistryValueName, sb.ToString());
                m_lastRegistrySave = DateTime.Now;
            }
        }

        #region IPhysicalLicenseSource
        /// <summary>
        /// Returns true, since this cache stores service enabled licenses.  They are checked out to the master service.
        /// </summary>
        public bool AllowsCheckout { get { return true; } }
        /// <summary>
        /// A license is active here only while its cache entry is valid.
        /// </summary>
        public bool IsActiveLicense(PhysicalLicenseKey licenseKey)
        {
            return IsLicensed(licenseKey);
        }
        public string Name
        {
            get { return this.ProviderSource.ToString(); }
        }
        public LicenseSourceEnum ProviderSource
        {
            get { return LicenseSourceEnum.Service; }
        }
        public bool TryCheckout(PhysicalLicenseKey licenseKey)
        {
            ServiceEnabledLicenseInfo licInfo = FindLicense(licenseKey);
            if (licInfo == null)
                return false;

            // Local checkouts and checkins use the fixed client name "<local>", so they pair with
            // each other but not with named clients.
            return licInfo.CheckOutToClient("<local>");
        }

        public bool TryCheckin(PhysicalLicenseKey licenseKey)
        {
            ServiceEnabledLicenseInfo licInfo = FindLicense(licenseKey);
            if (licInfo == null)
                return false;

            return licInfo.CheckInForClient("<local>");
        }

        public PhysLicCheckoutState GetCheckoutState(PhysicalLicenseKey licenseKey)
        {
            ServiceEnabledLicenseInfo licInfo = FindLicense(licenseKey);
            // A license the timer has just removed reports NotRegistered rather than an expired
            // state.
            if (licInfo == null) //May be just expired. If so, not registered
                return PhysLicCheckoutState.NotRegistered; 

            return licInfo.GetCheckoutState();
        }

        public void Dispose()
        {
            if (m_disposed)
                return;
            lock (m_lockObj)
            {
                // The flag is set first, so a second Dispose returns early. The set is saved
                // before Clear, so the persisted licenses survive disposal.
                m_disposed = true;
                StopTimer();
                SaveToRegistry();
                // Clearing the challenge leaves no valid challenge after disposal.
                m_latestChallengeCode = 0;
                m_licenses.Clear();
            }
        }
        #endregion IPhysicalLicenseSource

        /// <summary>
        /// Checks out a specific license to a specific client.
        /// </summary>
        /// <param name="key">The key to check out.</param>
        /// <param name="client">The client to check out the license to.</param>
        /// <returns>true for success.  If the license doesn't exist, false is returned.</returns>
        internal bool CheckOutToClient(PhysicalLicenseKey key, string client)
        {
            ServiceEnabledLicenseInfo licInfo = FindLicense(key);
            if (licInfo == null)
                return false;

            return licInfo.CheckOutToClient(client);
        }

        /// <summary>
        /// Checks in a license held by a specific client.
        /// </summary>
        /// <param name="key">The key to check out.</param>
        /// <param name="client">The client to check in the license for.</param>
        /// <returns>true for success.  If the license doesn't exist, false is returned.</returns>
        internal bool CheckInForClient(PhysicalLicenseKey key, string client)
        {
            ServiceEnabledLicenseInfo licInfo = FindLicense(key);
            if (licInfo == null)
                return false;

            return licInfo.CheckInForClient(client);
        }

        /// <summary>
        /// Checks to see if a specific license is checked out to a specific client.
        /// </summary>
        /// <param name="key">The key to check to see if it's checked out.</param>
        /// <param name="client">The client to check the license for.</param>
        /// <returns>true if checked out.  If the license doesn't exist, false is returned.</returns>
        internal bool IsCheckedOutToClient(PhysicalLicenseKey key, string client)
        {
            ServiceEnabledLicenseInfo licInfo = FindLicense(key);
            if (licInfo == null)
                return false;

            return licInfo.IsCheckedOutToClient(client);
        }

        /// <summary>
        /// Gets a string describing how the license was enabled.
        /// </summary>
        /// <param name="key">The key to describe.</param>
        /// <returns>A string indicating how the license was enabled.</returns>
        internal string GetEnabledBy(PhysicalLicenseKey key)
        {
            ServiceEnabledLicenseInfo licInfo = FindLicense(key);
            if (licInfo == null)
                return String.Empty;

            string enabledBy = "Enabled by service";
            // The checkout summary is appended only when the info's Count is above zero.
            if (licInfo.Count > 0)
            {
                enabledBy += String.Format(", {0}", licInfo.CheckoutSummary);
            }
            return enabledBy;
        }

        /// <summary>
        /// Gets a string describing how the license is checked out.
        /// </summary>
        /// <param name="key">The key describe.</param>
        /// <returns>A string indicating how the license is checked out.</returns>
        internal string GetCheckoutSummary(PhysicalLicenseKey key)
        {
            ServiceEnabledLicenseInfo licInfo = FindLicense(key);
            if (licInfo == null)
                return String.Empty;

            return licInfo.CheckoutSummary;
        }

        /// <summary>
        /// Finds the specified license.
        /// </summary>
        /// <param name="key">The key to find.</param>
        /// <returns></returns>
        private ServiceEnabledLicenseInfo FindLicense(PhysicalLicenseKey key)
        {
            lock (m_lockObj)
            {
                // An exact key match wins. Otherwise a MatchAnyVersion key returns the entry with
                // the highest version of that feature, or null if none exists.
                if (m_licenses.ContainsKey(key))
                    return m_licenses[key];
                if (key.MatchAnyVersion)
                {
                    //they're asking if we have any thing with the named feature.  We're going to return the one
                    //with the latest version.
                    ServiceEnabledLicenseInfo service = null;
                    foreach (ServiceEnabledLicenseInfo se in m_licenses.Values)
                    {
                        if (se.Key.Feature == key.Feature)
                        {
                            // Version.CompareTo decides "latest", so only a strictly greater
                            // version replaces the current candidate.
                            if (service == null || se.Key.Version.CompareTo(service.Key.Version) > 0)
                            {
                                service = se;
                            }
                        }
                    }

                    return service;
                }
                return null;
            }
        }
    }
}
