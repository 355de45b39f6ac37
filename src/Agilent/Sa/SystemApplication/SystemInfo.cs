using System;
using System.ServiceProcess;
using System.Management;
using System.Reflection;
using Xsa.InstConfiguration;
using Agilent.SA.PhysicalLicenseInterfaces;
using System.Configuration;
using Agilent.SA.SystemInternal;
using System.Diagnostics;
using Agilent.SA.Utils;
using Keysight.SA.InstConfInterfaces;
using Agilent.SA.InstInterfaces;
using Keysight.SA.Ccl.Pal;

namespace Agilent.SA.SystemApplication
{
    /// <summary>
    /// This class provides methods to get/set system information.
    /// </summary>
    public static class SystemInfo
    {
        /// <summary>
        /// Minimum supported FW level for this application version.
        /// </summary>
        private static readonly FirmwareVersionIdentifier MinimumAllowedFirmwareVersion = new FirmwareVersionIdentifier("A.19.50", null, null);

        private static string _productName = "";
        private static string _mfgModel = "";
        private static string _firmwareLevel = "";
        private static string _modelDescription = "";
        private static ProductFamilyEnum _productFamily = ProductFamilyEnum.UNDEFINED;
        /// <summary>
        /// Unknown model numbers are reported to this handler, which discards the message, so
        /// lookups continue with whatever the ProductNames lookups return.
        /// </summary>
        private static ProductNames.OnUnknownValueDelegate _unknowValueHandler = OnProductNamesValueError;
        private static bool _initialized = false;
        private static bool _registryChanged = false;
        private static IxSAConfiguration _xSAConfig = null;

        static SystemInfo()
        {
            // Registering the reset lets the shared handler clear this class's cached state; the
            // next property read then runs Initialize again.
            StaticResetHandler.Register(typeof(SystemInfo), StaticReset);
        }
        /// <summary>
        /// Call this method to clear all static variables so that the class will 
        /// be forced to reinitialize when a property is accessed. This can be used 
        /// when the system is being exited, when another Spectrum Analyzer app is 
        /// being loaded, and can be used for testing.
        /// </summary>
        private static void StaticReset()
        {
            _productName = "";
            _mfgModel = "";
            _firmwareLevel = "";
            _modelDescription = "";
            // Clearing the flag is what forces the next property read to rebuild the values from
            // configuration and the registry.
            _initialized = false;
            _registryChanged = false;
            _xSAConfig = null;
        }

        /// <summary>
        /// This method attempts to determine the status of the SecureStorage integrity.
        /// If true, then it is believed that the SecureStorage is a valid instance and
        /// not in an invalid_SecureStorage_integrity state.
        /// </summary>
        public static Boolean IsSecureStorageInitialized
        {
            get
            {
                Initialize();
                return _xSAConfig.IsSecureStorageInitialized;
            }
        }

        /// <summary>
        /// Returns the model number. Setting it updates the product family and model description.
        /// </summary>
        public static string ModelNumber
        {
            get
            {
                Initialize();
                return _xSAConfig.ModelNumber;
            }

            internal set
            {
                try
                {
                    // When no maintenance instance exists the assignment is silently ignored, and
                    // any exception is swallowed, so callers get no signal that the value was not
                    // stored.
                    if (Agilent.Sa.SystemBase.xSAConfiguration.MaintenanceInstance != null)
                    {
                        Agilent.Sa.SystemBase.xSAConfiguration.MaintenanceInstance.ModelNumber = value;
                        // Family and description are derived from the model number read back from
                        // the cached configuration, not from value, so they follow whatever the
                        // maintenance instance now reports.
                        _productFamily = ProductNames.GetProductFamilyFromModelNumber(_xSAConfig.ModelNumber, _unknowValueHandler);
                        ModelDescription = ProductNames.GetProductFamilyDescriptionFromModelNumber(_xSAConfig.ModelNumber, _unknowValueHandler);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns the model name.
        /// </summary>
        public static string ModelName
        {
            get
            {
                Initialize();
                return _xSAConfig.ModelName;
            }
            internal set
            {
                try
                {
                    if (Agilent.Sa.SystemBase.xSAConfiguration.MaintenanceInstance != null)
                        Agilent.Sa.SystemBase.xSAConfiguration.MaintenanceInstance.ModelName = value;
                }
                catch (Exception e)
                {
                    // this is to catch the apparent condition that this can also be set via SCPI
                    // commands in FTST which will translate to a this call.
                    // The problem is that maintenanceInstance is set to null;
                }
            }
        }
        /// <summary>
        /// This method will return the value of the product name in the system registry.
        /// </summary>
        public static string ProductName
        {
            get
            {
                Initialize();
                return _productName;
            }
            set
            {
                _productName = value;
                SetSystemKeyValue("ProductName", _productName);
            }
        }
        public static ProductFamilyEnum ProductFamily
        {
            get
            {
                Initialize();
                return _productFamily;
            }
        }
        /// <summary>
        /// Returns the manufacturing model number.
        /// </summary>
        public static string MfgModel
        {
            get
            {
                Initialize();
                return _mfgModel;
            }
            internal set
            {
                _mfgModel = value;
                SetSystemKeyValue("ManufacturingModel", _mfgModel);
            }
        }

        /// <summary>
        /// This property is setup to return strings appropriate for scpi SYSTEM:SERIAL? query.
        /// For X-Series the 'NA' string is added. 
        /// For pre-900 it returns NA00000000
        /// </summary>
        public static string ScpiSerialNumber
        {
            get
            {
                Initialize();
                int const_NA_00000000_ReplacementLength = 8;


                // Units that do not use serial numbers report "NA" followed by eight zeros, giving
                // NA00000000.
                return _xSAConfig.UsesSerialNumber ? _xSAConfig.SerialNumber : "NA" + "0".PadLeft(const_NA_00000000_ReplacementLength, '0');
                
            }
        }

        /// <summary>
        /// Returns the serial number.
        /// </summary>
        public static string SerialNumber
        {
            get
            {
                Initialize();
                return _xSAConfig.SerialNumber;
            }
            set
            {
                try
                {
                    // This setter does not check MaintenanceInstance for null; the resulting
                    // failure is swallowed by the empty catch.
                    Agilent.Sa.SystemBase.xSAConfiguration.MaintenanceInstance.SerialNumber = value;
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// This method returns true for X-Series and false for legacy (e.g., 83960A, E4430B, etc.)
        /// </summary>
        public static bool UsesSerialNumber
        {
            get
            {
                Initialize();
                return _xSAConfig.UsesSerialNumber;
            }
        }
        /// <summary>
        /// Returns the firmware level as specified in System key.
        /// </summary>
        public static string FirmwareLevel
        {
            get
            {
                Initialize();
                return _firmwareLevel;
            }
            set
            {
                _firmwareLevel = value;
                SetSystemKeyValue("FirmwareVersion", _firmwareLevel);
            }
        }
        /// <summary>
        /// Returns the model desciption as specified in System key.
        /// </summary>
        public static string ModelDescription
        {
            get
            {
                Initialize();
                return _modelDescription;
            }
            set
            {
                _modelDescription = value;
                SetSystemKeyValue("ModelDescription", _modelDescription);
            }
        }
        /// <summary>
        /// Status the System key has been changed or not.
        /// </summary>
        public static bool RegistryChanged
        {
            get
            {
                Initialize();
                return _registryChanged;
            }
            set
            {
                _registryChanged = value;
            }
        }
        /// <summary>
        /// Initialize.
        /// </summary>
        private static void Initialize()
        {
            if (!_initialized)
            {
                // The flag is set before any work, so an exception later in this method leaves the
                // class marked initialized with partly filled fields and it will not retry.
                _initialized = true;
                _xSAConfig = InstrumentServiceProvider.GetService<IxSAConfiguration>();
                
                // The manufacturing model is read from secure storage only when the storage is
                // initialized and reports a valid value; a read failure is logged and leaves the
                // field empty.
                if (_xSAConfig.IsSecureStorageInitialized)
                {
                    if (SecureStorage.IsManufacturingModelNumberValid)
                    {
                        try
                        {
                            _mfgModel = SecureStorage.ManufacturingModelNumber;
                        }
                        catch (Exception e)
                        {
                            MessageLogger.Instance.PublishException("Reading mfg model number from SecureStorage", e);
                        }
                    }
                }

                // default is to read FW level from registry - (e.g., for X-Series CXA)
                if (!_xSAConfig.IsStandaloneApp || _xSAConfig.CurrentFamilyConfig.ProductFamily==ProductFamilyEnum.PXA_ANALYZER) 
                {
                    // An invalid version string from the registry is discarded, and an empty
                    // result falls back to the minimum allowed firmware version.
                    _firmwareLevel = GetSystemKeyValue("FirmwareVersion"); // standalone examples don't have this key.
                    if (!FirmwareLevelIsValid(_firmwareLevel))
                    {
                        _firmwareLevel = string.Empty;
                    }
                    // The System key always has the correct FW REL level.
                    if (!String.IsNullOrWhiteSpace(_firmwareLevel) && _firmwareLevel != GetSystemKeyValue("FirmwareVersion"))
                    {
                        SetSystemKeyValue("FirmwareVersion", _firmwareLevel);
                    }

                    if (String.IsNullOrWhiteSpace(_firmwareLevel))
                    {
                        _firmwareLevel = MinimumAllowedFirmwareVersion.ToString();
                    }

                }
                else  // for standalone .NET apps, read FW level property from the application executable
                {
                    // For standalone apps other than PXA the firmware level is the entry
                    // assembly's version, not the registry value.
                    _firmwareLevel = AssemblyUtil.GetVersion(Assembly.GetEntryAssembly());
                }

                // e.g. "PXA Signal Analyzer"
                _productName = GetSystemKeyValue("ProductName");
                string modelName = GetSystemKeyValue("ModelName");
                string modelDescription = GetSystemKeyValue("ModelDescription");

                // App settings override the product and model names only when they are non-empty;
                // note that the local modelName and modelDescription are not used after this
                // point.
                if (IsStandaloneApp)
                {
                    // The standalone application might want to override the product name

                    string productName = ConfigurationManager.AppSettings["ProductName"];
                    if (!string.IsNullOrEmpty(productName))
                        _productName = productName;

                    string modelNameOverride = ConfigurationManager.AppSettings["ModelName"];
                    if (!string.IsNullOrEmpty(modelNameOverride))
                        ModelName = modelNameOverride;

                    modelDescription = AssemblyUtil.GetDescription(Assembly.GetEntryAssembly());

                }


                _productFamily = ProductNames.GetProductFamilyFromModelNumber(_xSAConfig.ModelNumber, _unknowValueHandler);
                // The cached description comes from the model number, replacing both the registry
                // value and any standalone override read above.
                _modelDescription = ProductNames.GetProductFamilyDescriptionFromModelNumber(_xSAConfig.ModelNumber, _unknowValueHandler);

                // Manufacturing model has several sources, including secure storage and the System key
                string tmpMfgModel = GetSystemKeyValue("ManufacturingModel");
        
                // An empty System key is seeded with a default manufacturing model so later reads
                // always find a value.
                if (String.IsNullOrEmpty(tmpMfgModel))
                {
                    tmpMfgModel = "EXA.RF.01";
                    SetSystemKeyValue("ManufacturingModel", tmpMfgModel);
                }


                // If manufacturing model is available from secure storage and
                // it has an valid value, use that over anything else
                if (SecureStorage.IsManufacturingModelNumberValid && 
                    _mfgModel != "0" && 
                    _mfgModel != "manufacturingModelNumber" && 
                    _mfgModel != "")
                {
                    if (_mfgModel != tmpMfgModel)
                    {
                        SetSystemKeyValue("ManufacturingModel", _mfgModel);
                    }
                }
                else
                {
                     _mfgModel = tmpMfgModel;
                }
                
                SetSystemKeyValue("ModelName", _xSAConfig.ModelName);
                // The registry product name is rewritten from the model name on every
                // initialization, e.g. a model name of "N9030B" yields "N9030B SERIES"; the cached
                // _productName keeps the value read earlier.
                SetSystemKeyValue("ProductName", _xSAConfig.ModelName + " SERIES");

                SetSystemKeyValue("ModelDescription", ProductNames.GetProductFamilyShortDescription(_productFamily, _unknowValueHandler));
            
                Trace.WriteLine(String.Format("Model Number = '{0}', Name = '{1}', Desc = '{2}'",
                    _xSAConfig.ModelNumber, _xSAConfig.ModelName, _modelDescription));

            }

        }
        public static Boolean IsStandaloneApp
        {
            get
            {
                Initialize();
                return _xSAConfig.IsStandaloneApp;
            }
        }
        /// <summary>
        /// Utility function to get valid *String* key value
        /// </summary>
        /// <param name="key">Name of key in this registry group</param>
        /// <returns>Value of the key named 'key' in this registry 'group'</returns>
        private static string GetSystemKeyValue(string key)
        {
            string value = string.Empty;
            // If the key is missing the out value is used as returned by TryGetKeyValue, so
            // callers must treat null and empty alike.
            RegHelper.TryGetKeyValue<string>(RegistryKeys.System, key, out value);
            return value;
        }
        /// <summary>
        /// Workaround for FW bug, instead of hard coding key names in firmware code, should let FW to save all info to System Key.
        /// </summary>
        /// <param name="key">Name of key in this registry group</param>
        /// <param name="val">Value of the key named 'key' in this registry 'group'</param>
        private static void SetSystemKeyValue(string key, string val)
        {
            string value = string.Empty;
            RegHelper.TryGetKeyValue<string>(RegistryKeys.System, key, out value);
            // Writing only on change keeps RegistryChanged false when initialization finds the
            // registry already in sync.
            if (val != value)
            {
                RegHelper.SetKeyValue<string>(RegistryKeys.System, key, val);
                _registryChanged = true;
            }
        }

        private static Boolean FirmwareLevelIsValid(String fwLevel)
        {
            return FirmwareVersionIdentifier.IsValid(fwLevel);
        }

        private static void OnProductNamesValueError(string msg)
        {
            // swallow message
        }
    }
}
