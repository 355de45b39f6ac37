/*
 * Every read and write opens HKEY_LOCAL_MACHINE afresh, in the default or the 32-bit view, and
 * builds a path under the root. A RegistryKeys value appends its name and an optional subkey.
 * PowerOnMode and ApplicationList instead use the cached path of the current process
 * configuration. Reads go through TryGetValue, which returns a default and reports errors instead
 * of throwing. Writes go through SetValue, which creates missing keys and lets failures propagate.
 */
using System;
using System.Globalization;
using Microsoft.Win32;
using Agilent.SA.SystemInternal;
using Keysight.SA.InstConfInterfaces;

namespace Xsa.InstConfiguration
{
    /// <summary>
    /// Reads and writes the instrument's registry values under HKEY_LOCAL_MACHINE\SOFTWARE\Agilent\xSA.
    /// The power-on mode and the application list belong to the current process configuration:
    /// they live under its "Application.Config.&lt;name&gt;" key, which is cached until
    /// RegAndConfigHelper.StaticReset.
    /// </summary>
    public static class RegHelper
    {
        private const string RootPath = @"SOFTWARE\Agilent\xSA";
        private const string PowerOnModeValue = "PowerOnMode";
        private const string ApplicationListValue = "ApplicationList";
        private static string _applicationConfigPath;

        static RegHelper()
        {
            // The registered callback clears the cached path on RegAndConfigHelper.StaticReset, so
            // the next access recomputes it for the configuration loaded at that time.
            StaticResetHandler.Register(typeof(RegHelper), () => _applicationConfigPath = null);
        }

        /// <summary>The SCPI name of the application shown at power on, or "NONE".</summary>
        public static string PowerOnMode
        {
            get
            {
                string mode;
                // Default null: a missing value or a read error gives null, which
                // InitializeDefaultPowerOnMode treats as unset.
                TryGetValue(ApplicationConfigPath, PowerOnModeValue, out mode, null, false);
                return mode;
            }
            set { SetValue(ApplicationConfigPath, PowerOnModeValue, value, false); }
        }

        /// <summary>
        /// The applications in start-up order, each "SCPI name,preload" (e.g. "SA,True"); empty
        /// when none is stored.
        /// </summary>
        public static string[] ApplicationList
        {
            get
            {
                string[] list;
                // Default empty array, so callers can iterate without a null check.
                TryGetValue(ApplicationConfigPath, ApplicationListValue, out list, new string[0], false);
                return list;
            }
            set { SetValue(ApplicationConfigPath, ApplicationListValue, value, false); }
        }

        /// <summary>Gives a process configuration without a power-on mode the family's default one.</summary>
        public static void InitializeDefaultPowerOnMode(ProductFamilyEnum family)
        {
            // Example: an X_SERIES family with no stored mode writes "SA", and UNDEFINED or
            // Unknown writes "NONE"; an existing non-empty mode is kept.
            if (string.IsNullOrEmpty(PowerOnMode))
                PowerOnMode = family == ProductFamilyEnum.UNDEFINED || family == ProductFamilyEnum.Unknown ? "NONE" : "SA";
        }

        /// <summary>
        /// The RegistryKeys value enters the path by its enum name; an empty subKey writes directly
        /// under that key.
        /// </summary>
        public static void SetKeyValue<T>(RegistryKeys key, string valueName, T value, string subKey = "", bool wow64 = false)
        {
            SetValue(KeyPath(key, subKey), valueName, value, wow64);
        }

        /// <summary>False, with <paramref name="value"/> = <paramref name="defaultValue"/>, when the value is missing or not a T.</summary>
        public static bool TryGetKeyValue<T>(RegistryKeys key, string valueName, out T value, T defaultValue = default(T))
        {
            // Always reads the default registry view with no subkey.
            return TryGetValue(KeyPath(key, null), valueName, out value, defaultValue, false);
        }

        public static bool TryGetSubKeyValue<T>(RegistryKeys key, string valueName, string subKey, out T value, bool wow64)
        {
            return TryGetValue(KeyPath(key, subKey), valueName, out value, default(T), wow64);
        }

        public static bool TryGetSubKeyNames(RegistryKeys key, out string[] names, string subKey, bool wow64)
        {
            // names stays null when the key is missing or an error occurs, so the false result
            // covers both cases.
            names = null;
            try
            {
                using (RegistryKey baseKey = OpenBaseKey(wow64))
                using (RegistryKey regKey = baseKey.OpenSubKey(KeyPath(key, subKey)))
                    names = regKey == null ? null : regKey.GetSubKeyNames();
            }
            catch (Exception e)
            {
                Report("TryGetSubKeyNames", key + "\\" + subKey, e);
            }
            return names != null;
        }

        private static string ApplicationConfigPath
        {
            get
            {
                if (_applicationConfigPath == null)
                {
                    string processConfig = XsaConfigInstanceBase.LoadedProcessConfigName;
                    // With no loaded process configuration the path ends in "Application.Config";
                    // with one named A it ends in "Application.Config.A".
                    _applicationConfigPath = RootPath + @"\Application.Config" + (processConfig == null ? "" : "." + processConfig);
                }
                return _applicationConfigPath;
            }
        }

        private static string KeyPath(RegistryKeys key, string subKey)
        {
            // Example: a key named K with subKey "S" gives SOFTWARE\Agilent\xSA\K\S.
            return RootPath + "\\" + key + (string.IsNullOrEmpty(subKey) ? "" : "\\" + subKey);
        }

        private static RegistryKey OpenBaseKey(bool wow64)
        {
            // wow64 true selects the 32-bit view of the registry.
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, wow64 ? RegistryView.Registry32 : RegistryView.Default);
        }

        private static void SetValue<T>(string path, string valueName, T value, bool wow64)
        {
            // CreateSubKey creates any missing keys along the path; exceptions such as denied
            // access are not caught here and reach the caller.
            using (RegistryKey baseKey = OpenBaseKey(wow64))
            using (RegistryKey regKey = baseKey.CreateSubKey(path))
                regKey.SetValue(valueName, value);
        }

        private static bool TryGetValue<T>(string path, string valueName, out T value, T defaultValue, bool wow64)
        {
            value = defaultValue;
            try
            {
                using (RegistryKey baseKey = OpenBaseKey(wow64))
                using (RegistryKey regKey = baseKey.OpenSubKey(path))
                {
                    // A missing key and a missing value both give null, and the method returns
                    // false with the default.
                    object raw = regKey == null ? null : regKey.GetValue(valueName);
                    if (raw == null)
                        return false;
                    // A value of another type is converted with the invariant culture; e.g. the
                    // string "1" read as int gives 1. A failed conversion throws, is caught below,
                    // and leaves value at the default.
                    value = raw is T ? (T)raw : (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
                    return true;
                }
            }
            catch (Exception e)
            {
                // Errors are reported with PostInstErrorEnum.Suppress and not rethrown.
                Report("TryGetValue", path + "\\" + valueName, e);
                return false;
            }
        }

        private static void Report(string codeSegment, string what, Exception e)
        {
            // With no reporter set, errors pass silently.
            if (RegAndConfigHelper.StatusReporter != null)
                RegAndConfigHelper.StatusReporter.PostDebugException("RegHelper." + codeSegment, "Cannot read " + what, e, false,
                                                                     RegAndConfigHelper.PostInstErrorEnum.Suppress);
        }
    }
}
