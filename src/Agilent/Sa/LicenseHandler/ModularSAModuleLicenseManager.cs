/*
 * Manages license features that come from option codes held in a hardware module's secure storage.
 * The constructor fixes the model and serial number, derives the product family and chooses the
 * license validator. Only four families are supported; for others, most members return false or
 * empty results. Reads use two sorted caches, one keyed by feature ("MODEL-OPT") and one by option
 * code, filled by RefreshCache from the module's stored licensing bytes. Writes change the caches
 * and then push the whole option-code list back to the module. ApplyUpgradeLicenses turns
 * validator-approved upgrade features named "Model_Option_MU_Serial" into stored option codes,
 * then deletes those features from the validator.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Permissions;
using System.Text;
using Agilent.Sa.Module.Security;
using Agilent.SA.InstInterfaces;
using Agilent.SA.LicenseCommonInterfaces;
using Agilent.SA.LicenseHandlerInterfaces;
using Agilent.Sa.SystemBase;
using Keysight.SA.InstConfInterfaces;
using Xsa.SystemConfig;
using Agilent.ModularInstruments.TRxModule.Security.SecureStorage;

#endregion

namespace Agilent.SA.LicenseHandler
{
    /// <summary>
    ///     not thread safe, to be used within a standard LicenseMgr
    /// </summary>
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010009CC3AB8C381230F123E1F483D3AC8483AB6755F7DA0B0567F88450FF10CB8BC9F77A7755C624CE3A0D7298CE6ABE2B63E0F2A05B6FBEAA719850978599F0C3D9854E51DDD8D91C954DB1EAE2C3A172F8598E4F7C91AC36B55619A0DABDD3C2615E93E98306634960D5FE11D09E0C7658A82F6C7423988896C6990B4E1CBDAA8")]
    internal sealed partial class ModularSAModuleLicenseManager : ModularSAReportingUser, IPhysicalLicenseSource, IPhysicalLicenseProvider, IDisposable
    {
        #region Constructors and Destructors

        /// <summary>
        /// Takes the model and serial number from the module and keeps the module itself, so
        /// GetHwModule never needs to search secure storage; module must not be null.
        /// </summary>
        public ModularSAModuleLicenseManager(ModuleSSBase module, IExternalLicenseValidator licenseValidator) : this(module.ModelNumber, module.SerialNumber, licenseValidator)
        {
            _hwModule = module;
        }

        // ignore , for license features, we do not have multiple versions
        // but it must have a value
        private const string DefaultLicenseVersion = "1.000";

        /// <summary>
        /// Tag placed in the third underscore-separated token of an upgrade feature name.
        /// </summary>
        private const string ModuleUpgradeTag = "MU";

        private const string ModuleUpgradeSeparatorChar = "_";

        /// <summary>
        /// Split takes single characters, so the "_" separator string is converted to a char array.
        /// </summary>
        private static readonly char[] ModuleUpgradeFeatureSeparators = ModuleUpgradeSeparatorChar.ToCharArray();

        // "53120A_FFTMEAS_MU_123456"; // naming strategy

        private Dictionary<string, string> _upgradeLicenseDependency = new Dictionary<string, string>
                                                                       {
                                                                           {"BU5", "B85"}, 
                                                                           {"MTS", "MMO"}
                                                                       };

        internal const string ModuleUpgradeFeatureSearchString = "_MU_";

        // string.Format(ModuleUpgradeFeatureFormatString, ModelNumber, OptionCode, Serial)

        private const string ModuleUpgradeFeatureFormatString = "{0}" + ModuleUpgradeSeparatorChar + "{1}" + ModuleUpgradeSeparatorChar + ModuleUpgradeTag + ModuleUpgradeSeparatorChar + "{2}";

        /// <summary>
        /// Starts true so the first read fills the caches. RefreshCache resets it, and nothing else
        /// in this class sets it back, so later refreshes happen only when forced.
        /// </summary>
        private bool _needsRefresh = true;

        /// <summary>
        /// Used both to confirm that an upgrade feature is licensed and to delete upgrade features
        /// once they are applied.
        /// </summary>
        private IExternalLicenseValidator _licenseValidator;

        /// <summary>
        /// Built from the model and serial number and handed to the module whenever licensing bytes
        /// are read or written.
        /// </summary>
        private ModularSASecurity _moduleSecurity;

        private ProductFamilyEnum _productFamily;

        private string _moduleModelNumber;

        private string _moduleSerialNumber;

        private bool _disposed;

        /// <summary>
        /// Either supplied by the module constructor or found lazily by GetHwModule, then reused.
        /// </summary>
        private ModuleSSBase _hwModule;

        /// <summary>
        /// An empty model number gives ProductFamilyEnum.Unknown, which IsSupportedProductFamily
        /// rejects. A null validator is replaced by the default one. A supplied validator is kept
        /// only if the public key of its defining assembly matches the approved key.
        /// </summary>
        public ModularSAModuleLicenseManager(string moduleModelNum, string moduleSerNum, IExternalLicenseValidator licenseValidator)
        {
            _moduleModelNumber = moduleModelNum;

            _moduleSerialNumber = moduleSerNum;

            if (string.IsNullOrEmpty(moduleModelNum)) _productFamily = ProductFamilyEnum.Unknown;

            else _productFamily = ProductNames.GetProductFamilyFromModelNumber(_moduleModelNumber, DebugReportMessage);

            _moduleSecurity = new ModularSASecurity(moduleModelNum, moduleSerNum);

            if (licenseValidator == null)
            {
                _licenseValidator = new ModularSAReporting.DefaultLicenseValidator();
            }
            else
            {
                // execution assembly should have the public key - this way if customer provides one, we can be more confident it is approved
                try
                {
                    // The key bytes are written as two-digit uppercase hex and joined into one
                    // string, to compare with the constant below.
                    var source = licenseValidator.GetType().Assembly.GetName().GetPublicKey();

                    var result = new StringBuilder();

                    foreach (var b in source)
                    {
                        result.Append(b.ToString("X2"));
                    }

                    var approvedPublicKey = "002400000480000094000000060200000024000052534131000400000100010009CC3AB8C381230F123E1F483D3AC8483AB6755F7DA0B0567F88450FF10CB8BC9F77A7755C624CE3A0D7298CE6ABE2B63E0F2A05B6FBEAA719850978599F0C3D9854E51DDD8D91C954DB1EAE2C3A172F8598E4F7C91AC36B55619A0DABDD3C2615E93E98306634960D5FE11D09E0C7658A82F6C7423988896C6990B4E1CBDAA8";

                    // Ordinary case-sensitive string equality; "X2" produces uppercase digits,
                    // which the constant also uses.
                    if (result.ToString() == approvedPublicKey)
                    {
                        _licenseValidator = licenseValidator;
                    }
                    else
                    {
                        ReportException("License validator failed PublicKey check, using default validator", new ArgumentException("Incorrect PublicKey " + result.ToString()));

                        _licenseValidator = new ModularSAReporting.DefaultLicenseValidator();
                    }
                }
                catch (Exception e)
                {
                    // Any failure while reading the key, including a null key array in the loop
                    // above, falls back to the default validator.
                    ReportException("Failed to get PublicKey for license validator, using default validator", e);

                    _licenseValidator = new ModularSAReporting.DefaultLicenseValidator();
                }
            }
        }

        #endregion

        #region With State Support

        /// <summary>
        ///     cached set of licenses
        ///     may contain unknown options (for 300 series) and multiple listing of the same feature
        /// </summary>
        private SortedDictionary<string, ModuleLicenseEntry> _licenseCache = new SortedDictionary<string, ModuleLicenseEntry>();

        /// <summary>
        ///     option code as key with single uniquifying license feature
        /// </summary>
        private SortedDictionary<string, ModuleLicenseEntry> _optionCodeToLicenseTable = new SortedDictionary<string, ModuleLicenseEntry>();

        /// <summary>
        /// Guards both caches, _needsRefresh and _disposed. Monitor locks are re-entrant, so a
        /// method holding it can still call RefreshCache, which locks it again.
        /// </summary>
        private object _stateLock = new object();

        #endregion

        #region IPhysicalLicenseSource Implementations

        /// <summary>
        /// Module licenses are not consumed. AllowsCheckout, TryCheckout and TryCheckin all return
        /// false, and the checkout state is always None.
        /// </summary>
        public bool AllowsCheckout
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Passes the key's feature and VersionText to IsFeatureLicensed, which accepts only an
        /// empty, default or "*" version.
        /// </summary>
        public bool IsActiveLicense(PhysicalLicenseKey licenseKey)
        {
            // assumes the input license is valid in the scope of this provider
            return this.IsFeatureLicensed(licenseKey.Feature, licenseKey.VersionText);
        }

        public string Name
        {
            get
            {
                // Returns the enum name of LicenseSourceEnum.Module.
                return this.ProviderSource.ToString();
            }
        }

        public LicenseSourceEnum ProviderSource
        {
            get
            {
                return LicenseSourceEnum.Module;
            }
        }

        public bool TryCheckout(PhysicalLicenseKey licenseKey)
        {
            // non-consuming licenses
            return false;
        }

        public bool TryCheckin(PhysicalLicenseKey licenseKey)
        {
            // non-consuming licenses
            return false;
        }

        public PhysLicCheckoutState GetCheckoutState(PhysicalLicenseKey licenseKey)
        {
            return PhysLicCheckoutState.None;
        }
        #endregion

        #region Public Members

        internal bool ModuleInitialized
        {
            get
            {
                // Every check must pass: a supported family, a module that can be found, both the
                // AuthenticatedOK and DatabaseOK flags set, and a non-empty model and serial
                // number.
                if (IsSupportedProductFamily == false) return false;

                // Can trigger the first secure-storage lookup, which reports an error if no module
                // matches.
                var module = GetHwModule();

                if (module == null) return false;

                if ((module.Initialized & SAModuleInitialized.AuthenticatedOK) != SAModuleInitialized.AuthenticatedOK) return false;

                if ((module.Initialized & SAModuleInitialized.DatabaseOK) != SAModuleInitialized.DatabaseOK) return false;

                if (string.IsNullOrEmpty(module.ModelNumber)) return false;

                if (string.IsNullOrEmpty(module.SerialNumber)) return false;

                return true;
            }
        }

        /// <summary>
        ///     get the where used string for this feature from the cached license table
        /// </summary>
        /// <param name="feature"></param>
        /// <returns></returns>
        internal string GetEnabledByText(string feature)
        {
            if (IsSupportedProductFamily == false) return "Invalid module license";

            string featureWithoutVersion;
            string versiononly;

            // The version part is dropped, and the feature is upper-cased to match the cache keys.
            // ModuleLicenseEntry builds those keys from upper-cased values.
            ParseFeatureVersion(feature, out featureWithoutVersion, out versiononly);

            ModuleLicenseEntry enableEntry = null;

            // Reads the cache without refreshing it. Before the first refresh, or for an unknown
            // feature, the entry is null and CreateEnableBy says "option" instead of naming a
            // code.
            if (_licenseCache.ContainsKey(featureWithoutVersion)) enableEntry = _licenseCache[featureWithoutVersion];

            return CreateEnableBy(enableEntry);
        }

        /// <summary>
        /// Under the lock, it does nothing after Dispose, or when a refresh is not due and not
        /// forced. The caches are cleared before the family, module and licensing checks. An
        /// unsupported family, a missing module or empty licensing therefore leaves them empty and
        /// still counts as refreshed.
        /// </summary>
        internal void RefreshCache(bool forceRefresh = false)
        {
            lock (_stateLock)
            {
                if (_disposed) return;

                if (!_needsRefresh && !forceRefresh) return;

                // The flag is cleared before the hardware is read, so a read that finds nothing is
                // not retried until a forced refresh.
                _needsRefresh = false;

                _licenseCache.Clear();

                _optionCodeToLicenseTable.Clear();

                if (IsSupportedProductFamily == false) return;

                var rawOptionArray = new string[0];

                var module = GetHwModule();

                    if (module == null) return;

                    var licensing = module.Licensing;

                    if (licensing == null || licensing.Length == 0) return;

                    // Hands the stored licensing bytes and the security object to the module to
                    // get the option strings.
                    rawOptionArray = module.GetOptionArrary(licensing, _moduleSecurity);

                    foreach (var option in rawOptionArray)
                    {
                        // ModuleLicenseEntry upper-cases its inputs, so "bax" and "BAX" produce
                        // the same keys. The first occurrence is kept and later duplicates are
                        // skipped.
                        var newEntry = new ModuleLicenseEntry(_moduleModelNumber, option);

                        if (!_licenseCache.ContainsKey(newEntry.Feature))
                            _licenseCache.Add(newEntry.Feature, newEntry);

                        if (!_optionCodeToLicenseTable.ContainsKey(newEntry.OptionCode))
                            _optionCodeToLicenseTable.Add(newEntry.OptionCode, newEntry);
                }
            }
        }

        /// <summary>
        /// Returns the same result as AddOptionCodes for a one-element array.
        /// </summary>
        internal bool AddLicense(string optCode)
        {
            // wrapper for a single code
            return AddOptionCodes(new[] {optCode});
        }

        /// <summary>
        /// Each code must pass TryValidateOptionCode, and its upgrade feature must be licensed by
        /// the validator. Rejected codes are skipped while the rest are still added. The method
        /// works on the caches as they are: ApplyUpgradeLicenses reads LicensedOptionCodes first,
        /// which refreshes them.
        /// </summary>
        internal bool AddOptionCodes(string[] optCodes)
        {
            if (IsSupportedProductFamily == false) return false;

            var retValue = true;

            var updateRequired = false;

            lock (_stateLock)
            {
                foreach (var opt in optCodes)
                {
                    string validatedCode;

                    if (!TryValidateOptionCode(opt, out validatedCode))
                    {
                        retValue = false;

                        continue;
                    }

                    var newEntry = new ModuleLicenseEntry(_moduleModelNumber, validatedCode);

                    // Builds the upgrade feature for this module. For example, model "N1", serial
                    // "123" and code "BAX" give "N1_BAX_MU_123".
                    var feature = GetModuleUpgradeFeature(newEntry.OptionCode);

                    if (! _licenseValidator.IsFeatureLicensed(feature))
                    {
                        ReportException("No license to update module option list", new ArgumentException("No valid license for " + feature));

                        retValue = false;

                        continue;
                    }

                    if(!_licenseCache.ContainsKey(newEntry.Feature))
                    {
                        _licenseCache.Add(newEntry.Feature, newEntry);

                        updateRequired = true;
                    }

                    if (!_optionCodeToLicenseTable.ContainsKey(newEntry.OptionCode))
                    {
                        _optionCodeToLicenseTable.Add(newEntry.OptionCode, newEntry);

                        updateRequired = true;
                    }
                }

                if (updateRequired)
                {
                    // Writes the full option-code table, not just the new codes. A successful
                    // write replaces a false left by an earlier rejected code, so the result then
                    // reflects only the write.
                    retValue = StoreOptionsToModule();
                }
            }

            // If every code was already present, nothing changes and the result is false. An empty
            // input array returns true.
            return retValue && (updateRequired || optCodes.Length == 0);
        }

        /// <summary>
        /// Both caches are emptied first. If the module cannot be found the result is false,
        /// although the caches stay empty.
        /// </summary>
        internal bool ClearAllLicenses()
        {
            lock (_stateLock)
            {
                // prepare cache
                _optionCodeToLicenseTable.Clear();

                _licenseCache.Clear();

                // refresh module state - have to read then write

                var module = GetHwModule();
                
                if (module == null)
                {
                    ReportException("Failed to clear module options, HW missing!", new NullReferenceException($"No HW for {_moduleModelNumber},{_moduleSerialNumber}"));

                    return false;
                }

                // light weight check - blindly writing out the empty license would make and unnecessary EEPROM write

                if (module.Licensing == null || module.Licensing.Length == 0)
                {
                    return true;
                }

                var retValue = true;
                
                // Passing null as the option list writes empty licensing to the module.
                if (!module.SetLicensing(null, this._moduleSecurity))
                {
                    ReportException("Write to module failed", new IOException($"Failed to write to module {_moduleModelNumber},{_moduleSerialNumber}"));

                    retValue = false;
                }

                return retValue;
            }
        }

        /// <summary>
        /// An invalid code returns false. A code absent from both caches returns true without
        /// writing. Otherwise the entry is removed and the remaining list is written back. No
        /// upgrade license is needed, unlike AddOptionCodes.
        /// </summary>
        internal bool RemoveLicense(string optCode)
        {
            var retValue = true;

            var updateRequired = false;

            lock (_stateLock)
            {
                #region Validate Arg and create ModuleEntry

                string validatedCode;

                if (!TryValidateOptionCode(optCode, out validatedCode))
                {
                    return false;
                }
                var entry = new ModuleLicenseEntry(_moduleModelNumber, validatedCode);

                #endregion

                #region ModuleEntry Removal from Cache

                // The feature key is "MODEL-OPT", built from this manager's model number and the
                // validated code.
                if (_licenseCache.ContainsKey(entry.Feature))
                {
                    // remove from cache
                    _licenseCache.Remove(entry.Feature);

                    updateRequired = true;
                }

                if (_optionCodeToLicenseTable.ContainsKey(entry.OptionCode))
                {
                    // remove from cache
                    _optionCodeToLicenseTable.Remove(entry.OptionCode);

                    updateRequired = true;
                }

                #endregion

                #region Refreshed Option List Pushed to Module

                if (updateRequired)
                {
                    retValue = StoreOptionsToModule();
                }

                #endregion
            }

            return retValue;
        }

        #region Feature Version Support

        /// <summary>
        ///     check if the feature is present in the cache (indicates that a license of that feature was found and a module
        ///     option was shown as present
        /// </summary>
        /// <param name="feature">
        ///     string containing feature with an optional version, discarded
        /// </param>
        /// <returns></returns>
        internal bool IsFeatureLicensed(string feature)
        {
            if (IsSupportedProductFamily == false) return false;

            string featureWithoutVersion;
            string versiononly;

            // For example, " n1-bax : 1.000 " splits into feature "N1-BAX" and version "1.000".
            ParseFeatureVersion(feature, out featureWithoutVersion, out versiononly);

            return IsFeatureLicensed(featureWithoutVersion, versiononly);
        }

        /// <summary>
        ///     check if the feature is present in the cache (indicates that a license of that feature was found and a module
        ///     option was shown as present
        /// </summary>
        /// <param name="feature"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        internal bool IsFeatureLicensed(string feature, string version)
        {
            if (IsSupportedProductFamily == false) return false;

            // Only an empty, "1.000" or "*" version is looked up. Any other version, such as
            // "2.000", returns false without consulting the cache.
            if (string.IsNullOrEmpty(feature)) return false;

            // allowable versions - null, default, or "wildcard"
            if (string.IsNullOrEmpty(version) || version == DefaultLicenseVersion || version == "*")
            {
                lock (_stateLock)
                {
                    // Re-enters the lock already held here; the first call fills the caches.
                    if (_needsRefresh) RefreshCache();

                    // The feature is upper-cased to match the cache keys, which have the form
                    // "MODEL-OPT".
                    if (_licenseCache.ContainsKey(feature.ToUpperInvariant())) return true;
                }
            }

            return false;
        }

        /// <summary>
        ///     Get all the versions of a license that are licensed
        /// </summary>
        /// <param name="feature">
        ///     string containing feature with an optional version, discarded
        /// </param>
        /// <returns></returns>
        internal IEnumerable<string> GetLicenseVersions(string feature)
        {
            // Returns either nothing or the single default version. The string is passed without
            // being split on ':', upper-cased and looked up as a whole feature key.
            var versions = new List<string>();

            if (IsFeatureLicensed(feature, null))
            {
                versions.Add(DefaultLicenseVersion);
            }

            return versions;
        }

        internal ModularSASecurity ModuleSecurity
        {
            get
            {
                return _moduleSecurity;
            }
        }

        /// <summary>
        ///     allows feature with an optional :VERSION
        ///     if there is no version specified, version is returned as empty string
        ///     if no feature is specified, will return empty strings for both
        /// </summary>
        /// <param name="featureWithVersion"></param>
        /// <param name="feature"></param>
        /// <param name="version"></param>
        internal void ParseFeatureVersion(string featureWithVersion, out string feature, out string version)
        {
            // Both outputs start empty, so null, empty or whitespace input returns two empty
            // strings.
            feature = string.Empty;

            version = string.Empty;

            if (string.IsNullOrWhiteSpace(featureWithVersion)) return;

            // Empty segments are dropped. ":1.000" therefore yields feature "1.000" with an empty
            // version, and any tokens after the second are ignored.
            var tokens = featureWithVersion.Trim().Split(new[] {':'}, StringSplitOptions.RemoveEmptyEntries);

            if (tokens.Length >= 1) feature = tokens[0].Trim().ToUpperInvariant();

            if (tokens.Length > 1) version = tokens[1].Trim();
        }

        #endregion

        #region Pass through module information

        /// <summary>
        /// The option code is upper-cased to match the keys; it must not be null.
        /// </summary>
        internal bool IsOptionCodeLicensed(string optionCode)
        {
            if (IsSupportedProductFamily == false) return false;
            
            lock (_stateLock)
            {
                if (_needsRefresh) RefreshCache();

                if (_optionCodeToLicenseTable.ContainsKey(optionCode.ToUpperInvariant())) return true;
            }

            return false;
        }

        // these are known module options
        internal string[] LicensedOptionCodes
        {
            get
            {
                if (IsSupportedProductFamily == false) return new string[0];

                lock (_stateLock)
                {
                    if (_needsRefresh) RefreshCache();

                    // Keys come back in the dictionary's sorted order, so each option code appears
                    // once.
                    return (from o in _optionCodeToLicenseTable.Keys select o).ToArray();
                }
            }
        }

        // these are known features
        internal string[] LicensedFeatures
        {
            get
            {
                if (IsSupportedProductFamily == false) return new string[0];

                lock (_stateLock)
                {
                    if (_needsRefresh) RefreshCache();

                    // Feature keys have the form "MODEL-OPT" and also appear in sorted order.
                    return (from f in _licenseCache.Keys select f).ToArray();
                }
            }
        }

        /// <summary>
        /// One row of the "where used" report: option code, feature, and the sentence from
        /// CreateEnableBy.
        /// </summary>
        internal struct ModularCustomerInfo
        {
            internal string OptionCode;
            internal string Feature;

            internal string EnabledBy;

            public ModularCustomerInfo(string optCode, string feature, string enabledBy)
            {
                OptionCode = optCode;
                Feature = feature;
                EnabledBy = enabledBy;
            }
        }

        /// <summary>
        ///     return list of "Where Used" from HW cached option list
        /// </summary>
        internal ModularCustomerInfo[] LicensedInfo
        {
            get
            {
                if (IsSupportedProductFamily == false) return new ModularCustomerInfo[0];

                var newList = new List<ModularCustomerInfo>();

                lock (_stateLock)
                {
                    if (_needsRefresh) RefreshCache();

                    // One row per distinct option code, taken from the option-code table rather
                    // than the feature cache.
                    foreach (var entry in _optionCodeToLicenseTable.Values)
                    {
                        // generic where used reasons is fine
                        newList.Add(new ModularCustomerInfo(entry.OptionCode, entry.Feature, CreateEnableBy(entry)));
                    }
                }
                return newList.ToArray();
            }
        }

        /// <summary>
        /// Depends only on _productFamily, which is fixed in the constructor. X_SERIES, MXG,
        /// PULSED_ANALYSIS and TRX pass; every other family fails.
        /// </summary>
        internal bool IsSupportedProductFamily
        {
            get
            {
                switch (_productFamily)
                {
                    case ProductFamilyEnum.X_SERIES:
                    case ProductFamilyEnum.MXG:
                    case ProductFamilyEnum.PULSED_ANALYSIS:
                    case ProductFamilyEnum.TRX:
                        return true;
                    default:
                        break;
                }

                return false;
            }
        }

        #region Upgrade License Management

        /// <summary>
        ///     string.Format(ModuleUpgradeFeatureFormatString, ModelNumber, OptionCode, Serial)
        /// </summary>
        /// <param name="optCode"></param>
        /// <returns></returns>
        internal string GetModuleUpgradeFeature(string optCode)
        {
            // The model number is used as stored, without upper-casing. IsModuleUpgradeFeature
            // compares it without regard to case.
            var retValue = string.Format(ModuleUpgradeFeatureFormatString, _moduleModelNumber, optCode, _moduleSerialNumber);

            return retValue;
        }

        internal bool IsModuleUpgradeFeature(string feature)
        {
            string dummyOptCode = null;

            return IsModuleUpgradeFeature(feature, out dummyOptCode);
        }

        /// <summary>
        /// Example: "N1_BAX_MU_123" for model N1, serial 123 splits into four tokens and returns
        /// true with optCode "BAX". A model number containing "_" gives more than four tokens and
        /// is rejected. The "MU" tag must match exactly, including case.
        /// </summary>
        internal bool IsModuleUpgradeFeature(string feature, out string optCode)
        {
            optCode = null;

            if (string.IsNullOrEmpty(feature)) return false;

            // need a hw to verify that this feature applies
            if (GetHwModule(false) == null) return false;

            // split expects a buncha single character indicators, not a single multi character
            var tokens = feature.Split(ModuleUpgradeFeatureSeparators, StringSplitOptions.RemoveEmptyEntries);

            // expect only 4 tokens from splitting 'ModelNumber_OptionCode_MU_Serial
            if (tokens.Length != 4) return false;

            // third token is the tag
            if (tokens[2] != ModuleUpgradeTag) return false;

            // first token is module number, verify
            if (!tokens[0].Equals(_moduleModelNumber, StringComparison.InvariantCultureIgnoreCase)) return false;

            // last token is serial number
            if (!tokens[3].Equals(_moduleSerialNumber, StringComparison.InvariantCultureIgnoreCase)) return false;

            optCode = tokens[1];

            // tokens[1] is the optCode within the modelNumber_optCode_MU_ModSerial token
            return true;
        }

        /// <summary>
        /// Stops at the first feature that parses as this module's upgrade feature; the validator
        /// is not consulted.
        /// </summary>
        internal bool IsUpgradeLicenseAvailable(IEnumerable<string> licensedFeatures)
        {
            foreach (var feature in licensedFeatures)
            {
                if (IsModuleUpgradeFeature(feature)) return true;
            }

            return false;
        }

        internal List<string> GetAvailableUpgradeOptions(IEnumerable<string> licensedFeatures)
        {
            var retValue = new List<string>();

            foreach (var feature in licensedFeatures)
            {
                // Takes the second token, the option code. The same code can appear twice if two
                // feature strings differ only in the case of the model or serial.
                if (IsModuleUpgradeFeature(feature)) retValue.Add(feature.Split(ModuleUpgradeFeatureSeparators, StringSplitOptions.RemoveEmptyEntries)[1]);
            }

            return retValue;
        }

        /// <summary>
        /// Returns how many option codes were added overall, never less than 0. Features in
        /// licensedFeatures are only read here. Upgrade features are deleted from the validator
        /// once their code is stored, or when it was already stored.
        /// </summary>
        internal int ApplyUpgradeLicenses(IEnumerable<string> licensedFeatures)
        {
            if (licensedFeatures == null) return 0;

            // need a hw to verify that this feature applies
            if (GetHwModule(false) == null) return 0;
            
            var optionCodes = new SortedSet<string>();

            var upgradeFeatures = new SortedSet<string>();

            var installedUpgradeFeatures = new SortedSet<string>();

            // filter valid upgrade feature codes and mark the option code for installation
            // leave all feature codes, valid or invalid, in the application license - they will not have any effect

            var upgradeLicenseMap = new Dictionary<string, string>();

            // Reading LicensedOptionCodes refreshes the caches if needed and gives the count
            // before any change.
            var beforeOptionCount = LicensedOptionCodes.Length;

            string optCode = null;

            // The first pass keeps features that parse as this module's upgrade features and that
            // the validator accepts. The map is keyed by feature string, so the same string twice
            // in the input makes Dictionary.Add throw.
            foreach (var feature in licensedFeatures)
            {
                if (!IsModuleUpgradeFeature(feature, out optCode)) continue;

                if (string.IsNullOrEmpty(optCode)) continue;

                if (!_licenseValidator.IsFeatureLicensed(feature))
                {
                    // no error reporting, may not be sufficient license type specified
                    DebugReportMessage(TraceLevel.Warning, $"'{feature}' is not a valid license");

                    continue;
                }

                // add to name table to iterate over
                upgradeLicenseMap.Add(feature, optCode);
            }

            // The second pass sorts each accepted feature into one of three groups: already
            // installed, held back by a missing dependency, or queued for installation.
            foreach (var licB7 in upgradeLicenseMap.Keys)
            {
                optCode = upgradeLicenseMap[licB7];

                if (IsOptionCodeLicensed(optCode))
                {
                    // already installed, but add to list of features in case there is an updated upgrade license ok? is erased? force a reload?
                    if (!installedUpgradeFeatures.Contains(licB7)) installedUpgradeFeatures.Add(licB7);
                    
                    DebugReportMessage(TraceLevel.Info, $"'{licB7}' has already been installed");

                    continue;
                }

                // vector modulation has a dependency
                if (_upgradeLicenseDependency.Keys.Contains(optCode))
                {
                    // may already be installed
                    if (!IsOptionCodeLicensed(_upgradeLicenseDependency[optCode]))
                    {
                        // or maybe it is also in the set of pending licenses?
                        if (!upgradeLicenseMap.Values.Contains(_upgradeLicenseDependency[optCode]))
                        {
                            continue;
                        }
                    }
                }

                if (!optionCodes.Contains(optCode)) optionCodes.Add(optCode);

                if (!upgradeFeatures.Contains(licB7)) upgradeFeatures.Add(licB7);
          }

            var addedUpgrades = 0;

            if (optionCodes.Count > 0)
            {
                // AddOptionCodes validates each code again and checks the validator for the
                // feature built from this manager's model and serial number.
                var addOk = AddOptionCodes(optionCodes.ToArray());

                if (addOk)
                {
                    // A net count, for example 3 codes before and 5 after gives 2. Only on success
                    // are the applied upgrade features deleted, so a failed write leaves them for
                    // a later attempt.
                    addedUpgrades = LicensedOptionCodes.Length - beforeOptionCount;

                    foreach (var f in upgradeFeatures)
                    {
                        _licenseValidator.DeleteFeature(f);
                    }
                }

                // Clamps the count to 0 if it came out negative.
                if (addedUpgrades < 0) addedUpgrades = 0;
            }

            if (installedUpgradeFeatures.Count > 0)
            {
                // Deleted whether or not any new code was added.
                foreach (var f in installedUpgradeFeatures)
                {
                    _licenseValidator.DeleteFeature(f);
                }
            }

            return addedUpgrades;
        }
        #endregion

        #endregion

        #endregion

        #region Module Security

        /// <summary>
        /// Process-wide flag: the settings are applied once. Every later call, even with
        /// forceSettings, returns without doing anything.
        /// </summary>
        private static bool _simulationSettingChecked = false;
        /// <summary>
        ///     applies values from SystemConfig
        ///     (TRX only) defaults to M9420A/M9421A simulations if the file is missing in the SystemConfig path
        /// </summary>
        /// <param name="forceSettings"></param>
        /// <param name="simulated"></param>
        /// <param name="simPath"></param>
        /// <param name="masterFilename"></param>
        internal static void CheckSimulationSetting(bool forceSettings = false, bool simulated = false, string simPath = null, string masterFilename = SimulationMasterFilename)
        {
            if (!_simulationSettingChecked)
            {
                _simulationSettingChecked = true;

                // Without forceSettings, a loaded configuration replaces both the simulated flag
                // and the folder passed in. If the configuration is not loaded, the argument
                // values stand.
                if (!forceSettings)
                {
                    if (xSAConfiguration.IsLoaded)
                    {
                        simulated = xSAConfiguration.Instance.IsSimulatedPhysics;

                        simPath = xSAConfiguration.Instance.GetConfigFileFolder();
                    }
                }

                // Both storage classes get the same simulated flag; it is written only when it
                // differs.
                if (SecureStorage.Simulated != simulated)
                {
                    SecureStorage.Simulated = simulated;
                }

                if (Agilent.ModularInstruments.TRxModule.Security.SecureStorage.ModuleUtility.Simulated != simulated)
                {
                    Agilent.ModularInstruments.TRxModule.Security.SecureStorage.ModuleUtility.Simulated = simulated;
                }

                if (simulated)
                {
                    // In simulation, TRX module lookups see a fixed list of four model numbers,
                    // two each of two models.
                    Agilent.ModularInstruments.TRxModule.Security.SecureStorage.ModuleUtility.SimulateModelNumbers = new List<string>()
                    {
                        "M9420A",
                        "M9420A",
                        "M9421A",
                        "M9421A"
                    };

                    // With no folder given, the simulation file lives in the common application
                    // data folder under the fixed relative path.
                    if (string.IsNullOrEmpty(simPath))
                        simPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AgilentXSeriesInstRelativePath);

                    SecureStorage.SimulationFilename = Path.Combine(simPath, masterFilename);

                    ModularSAReporting.DebugReportMessage("Using simulated SecureStorage: " + SecureStorage.SimulationFilename);
                }
            }
        }

        /// <summary>
        /// Collects the secure storage error list into one message and reports it under
        /// errorContext. Nothing is reported when the list is null or empty.
        /// </summary>
        internal static void ReportModuleSSErrors(string errorContext)
        {
            try
            {
                if (SecureStorage.Instance.ErrorList != null && SecureStorage.Instance.ErrorList.Count > 0)
                {
                    var bld = new StringBuilder();

                    bld.AppendFormat("{0} errors:", nameof(SecureStorage));

                    foreach (var error in SecureStorage.Instance.ErrorList)
                    {
                        bld.AppendLine("  " + error);
                    }

                    ModularSAReporting.ReportException(errorContext, new ApplicationException(bld.ToString()));
                }
            }
            catch (Exception e)
            {
                // A failure while reading the error list is itself reported, with a suffix added
                // to the context.
                ModularSAReporting.ReportException(errorContext + "; additional error getting module SS errors", e);
            }
        }
        
        internal bool ValidateModelNumber(string modelNumber)
        {
            if (!IsSupportedProductFamily) return false; // we don't support ids for this product so definitely not valid
            
            // ModuleInitialized looks up the module, so after it passes, _hwModule has normally
            // been set.
            if (! ModuleInitialized) return false; // cannot verify, so no it is not valid

            if (_hwModule == null) return false; // no module wrapper? no it not valid

            // The comparison ignores case: "n1" matches a module whose model number is "N1".
            return _hwModule.ModelNumber.Equals(modelNumber, StringComparison.InvariantCultureIgnoreCase);
        }

        #endregion

        #region Supporting Members

        private const string AgilentRelativePath = "Agilent";

        private const string XSeriesInstRelativePath = @"X-Series Instrument";

        /// <summary>
        /// The relative folder, joined with a backslash, that the default simulation path uses.
        /// </summary>
        private const string AgilentXSeriesInstRelativePath = AgilentRelativePath + @"\" + XSeriesInstRelativePath;

        private const string SimulationMasterFilename = "ModularSASimulatedSS.xml";

        // produces a ModuleSSBase wrapper type object for access to underlying instrument information

        /// <summary>
        ///     returns the cached _hwModule, looking it up in secure storage on first use
        /// </summary>
        /// <param name="reportNoModule"></param>
        /// <returns></returns>
        private ModuleSSBase GetHwModule(bool reportNoModule = true)
        {
            // Lookup order: secure storage modules wrapped in ModuleRxSS, then the TRX
            // supported-model list wrapped in ModuleTrxSS. Both need exact, case-sensitive matches
            // on model and serial number. A found module is cached; while none is found, each call
            // searches again and reports the miss if reportNoModule is true.
            if (IsSupportedProductFamily == false) return null;

            {
                if (_hwModule == null)
                {
                    if (string.IsNullOrEmpty(_moduleModelNumber) || string.IsNullOrEmpty(_moduleSerialNumber)) return null;

                    try
                    {
                        // Runs before the first access to SecureStorage.Instance, so that instance
                        // sees the simulation settings.
                        CheckSimulationSetting(false, false, null, SimulationMasterFilename);

                        foreach (var module in SecureStorage.Instance.Modules)
                        {
                            // Entries missing a model or serial number are skipped.
                            if (string.IsNullOrEmpty(module.ModelNumber) || string.IsNullOrEmpty(module.SerialNumber)) continue;

                            if (module.ModelNumber == _moduleModelNumber && module.SerialNumber == _moduleSerialNumber)
                            {
                                _hwModule = new ModuleRxSS(module);

                                break;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        ReportException("Error retrieving module secure storage information", e);

                        // A failure in the first search leaves _hwModule null so the TRX list is
                        // still tried.
                        _hwModule = null;
                    }

                    try
                    {
                        if (_hwModule == null)
                        {
                            foreach (var modTrx in ModuleUtility.GetSupportedModelList())
                            {
                                if (string.IsNullOrEmpty(modTrx.ModelNumber) || string.IsNullOrEmpty(modTrx.SerialNumber)) continue;

                                if (modTrx.ModelNumber == _moduleModelNumber && modTrx.SerialNumber == _moduleSerialNumber)
                                {
                                    _hwModule = new ModuleTrxSS(modTrx);

                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        ReportException("Error retrieving module TRX secure storage information", e);

                        _hwModule = null;
                    }

                    if (_hwModule == null & reportNoModule)
                    {
                        var error = $"No module with Model Number = '{_moduleModelNumber}', Serial Number = '{_moduleSerialNumber}'";

                        ReportException("Could not find module", new NullReferenceException(error));

                        // SecureStorage is StaticResource so might have more details

                        ReportModuleSSErrors(error);
                    }
                }
            }
            return _hwModule;
        }

        /// <summary>
        ///     checks for null or empty, trims, converts to upper invariant
        /// </summary>
        /// <param name="optCode"></param>
        /// <param name="validatedCode"></param>
        /// <returns></returns>
        private bool TryValidateOptionCode(string optCode, out string validatedCode)
        {
            // Example: " n1-bax " becomes "N1-BAX", splits into "N1" and "BAX", and, if the model
            // matches, yields "BAX". "-BAX" yields "BAX". With three or more tokens only the
            // second one is kept. The result must consist only of A–Z and 0–9.
            validatedCode = string.Empty;

            if (string.IsNullOrEmpty(optCode)) return false;

            // remove leading/trailing whitespace
            // and make upper invariant
            validatedCode = optCode.Trim().ToUpperInvariant();

            if (string.IsNullOrEmpty(validatedCode)) return false;

            if (validatedCode.Contains(ModuleLicenseEntry.ModelOptionSeperator))
            {
                var tokens = validatedCode.Split(ModuleLicenseEntry.ModelOptionSeperator.ToCharArray(),
                    StringSplitOptions.RemoveEmptyEntries);

                // Reached when the code is only separators, such as "-" or "--".
                if (tokens == null || tokens.Length == 0)
                {
                    ReportException($"{_moduleModelNumber} is not a valid option code format", new FormatException("Invalid option code format"));

                    return false;
                }
                // 53120A-B1X - only allow single option codes at the moment
                if (tokens.Length > 1)
                {
                    // Compared with ordinary equality against the model number as stored.
                    if (!tokens[0].ToUpperInvariant().Equals(_moduleModelNumber))
                    {
                        ReportException($"Feature contains '{ModuleLicenseEntry.ModelOptionSeperator}' and {_moduleModelNumber} does not start with module model number {optCode}", new FormatException("Invalid option code format"));

                        return false;
                    }

                    validatedCode = tokens[1];
                }
                else
                {
                    validatedCode = tokens[0];
                }
            }
    

            foreach (var c in validatedCode)
            {
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))
                    // anything alphabetic or numeric are valid
                {
                    continue;
                }

                ReportException($"Option code '{optCode}' contains invalid character '{c}'", new FormatException("Invalid option code format"));

                return false;
            }

            return true;
        }

        /// <summary>
        ///     uses HW cache
        /// </summary>
        /// <returns></returns>
        private bool StoreOptionsToModule()
        {
            // Writes every key of the option-code table to the module. The callers shown do this
            // while holding _stateLock.
            var module = GetHwModule();

            if (module == null)
            {
                ReportException("Failed to update module options, HW missing!", new NullReferenceException($"No HW for {_moduleModelNumber},{_moduleSerialNumber}"));

                return false;
            }

            // The write covers the whole option list, so a code removed from the table disappears
            // from the module too.
            if (!module.SetLicensing(_optionCodeToLicenseTable.Keys.ToArray(), _moduleSecurity))
            {
                ReportException("Write to module failed", new IOException($"Failed to write to module {_moduleModelNumber},{_moduleSerialNumber}"));

                return false;
            }

            return true;
        }

        private string CreateEnableBy(ModuleLicenseEntry enablingEntry)
        {
            // Example: "Enabled by BAX stored in N1 module 123"; a null entry gives "Enabled by
            // option …".
            return string.Format("Enabled by {0} stored in {1} module {2}", enablingEntry == null ? "option" : enablingEntry.OptionCode, _moduleModelNumber, _moduleSerialNumber);
        }

        /// <summary>
        /// Clears the caches and sets _disposed under the lock. After that, RefreshCache returns
        /// immediately, so reads find empty caches. A second call does nothing.
        /// </summary>
        public void Dispose()
        {
            lock (_stateLock)
            {
                if (_disposed) return;

                _licenseCache.Clear();

                _optionCodeToLicenseTable.Clear();

                _disposed = true;
            }
        }

        public override string ToString()
        {
            // Example: "Module[N1,123]".
            return string.Format("Module[{0},{1}]", _moduleModelNumber, _moduleSerialNumber);
        }

        #endregion

        #region Inner Types

        /// <summary>
        ///     module model number +"-" + option code string so like
        ///     M9420A-BAX
        ///     N9344C-200
        ///     may contain Feature without a decoder key -
        ///     handle values in unknown list as well - must match the original!
        ///     cannot create a feature option code string because it may differ from the feature itself...
        /// </summary>
        private class ModuleLicenseEntry : IComparable<ModuleLicenseEntry>
        {
            /// <summary>
            /// Joins model and option into feature names, and TryValidateOptionCode splits input on
            /// it.
            /// </summary>
            internal const string ModelOptionSeperator = "-";

            private string _moduleModelNumber;

            private string _optionCode;

            /// <summary>
            /// Both values are upper-cased so that cache keys do not depend on the caller's casing;
            /// neither argument may be null.
            /// </summary>
            public ModuleLicenseEntry(string moduleModNum, string optionCode)
            {
                _optionCode = optionCode.ToUpperInvariant();

                _moduleModelNumber = moduleModNum.ToUpperInvariant();
            }

            public string ModelNumber
            {
                get
                {
                    return _moduleModelNumber;
                }
            }

            public string OptionCode
            {
                get
                {
                    return _optionCode;
                }
            }

            public string Feature
            {
                get
                {
                    // Example: model "N1" and option "BAX" give "N1-BAX", the key used in
                    // _licenseCache.
                    return string.Format("{0}{1}{2}", _moduleModelNumber, ModelOptionSeperator, _optionCode);
                }
            }

            public override string ToString()
            {
                return Feature;
            }

            public object EnabledBy { get; set; }

            /// <summary>
            /// Orders by model number first and then by option code, using string.CompareTo.
            /// </summary>
            public int CompareTo(ModuleLicenseEntry other)
            {
                var compare = 0;

                compare = _moduleModelNumber.CompareTo(other._moduleModelNumber);

                if (compare != 0) return compare;

                compare = _optionCode.CompareTo(other._optionCode);

                if (compare != 0) return compare;

                return compare;
            }
        }

        #endregion
    }
}
