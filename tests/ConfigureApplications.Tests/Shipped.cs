using System.IO;
using Agilent.Sa.SystemBase;
using Agilent.SA.InstInterfaces;
using Keysight.SA.InstConfInterfaces;
using Microsoft.Win32;
using Xsa.InstConfiguration;

namespace ConfigureApplications.Tests
{
    /// <summary>The configuration that ships with the program, and the registry key it uses.</summary>
    internal static class Shipped
    {
        public const string RegistryRoot = @"SOFTWARE\Agilent\xSA\";
        /// <summary>The System key values that SystemInfo writes.</summary>
        public static readonly string[] SystemValues = { "FirmwareVersion", "ProductName", "ModelName", "ModelDescription", "ManufacturingModel" };

        /// <summary>Loads the shipped configuration, or a test's variant of it, afresh.</summary>
        public static void Load(string configFile = null)
        {
            xSAConfiguration.Reset();
            xSAConfiguration.CreateInstance(null, configFile);
            RegAndConfigHelper.StaticReset();
        }

        /// <summary>Writes a variant of the shipped configuration: each old text, new text pair replaced.</summary>
        public static string Variant(params string[] replacements)
        {
            string shipped = Path.Combine(InstrumentServiceProvider.GetService<IxSAConfiguration>().GetConfigFileFolder(), XsaConfigInstanceBase.DefaultConfigFileName);
            string file = Path.Combine(Path.GetTempPath(), "xSA.variant.config");
            string text = File.ReadAllText(shipped);
            for (int i = 0; i < replacements.Length; i += 2)
                text = text.Replace(replacements[i], replacements[i + 1]);
            File.WriteAllText(file, text);
            return file;
        }

        /// <summary>
        /// Restores values of an instrument registry key when disposed, and removes the
        /// instrument's keys if there were none before. Dispose them in reverse order.
        /// </summary>
        public sealed class RegistryValues : System.IDisposable
        {
            private const string Vendor = @"SOFTWARE\Agilent";
            private readonly bool _noVendorKey = Registry.LocalMachine.OpenSubKey(Vendor) == null;
            private readonly string _path;
            private readonly string[] _names;
            private readonly object[] _saved;

            public RegistryValues(string key, params string[] names)
            {
                _path = RegistryRoot + key;
                _names = names;
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(_path))
                    _saved = System.Array.ConvertAll(names, name => regKey == null ? null : regKey.GetValue(name));
            }

            public void Dispose()
            {
                if (_noVendorKey)
                {
                    Registry.LocalMachine.DeleteSubKeyTree(Vendor, false);
                    return;
                }
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(_path))
                    for (int i = 0; i < _names.Length; i++)
                        if (_saved[i] == null) regKey.DeleteValue(_names[i], false);
                        else regKey.SetValue(_names[i], _saved[i]);
            }
        }
    }
}
