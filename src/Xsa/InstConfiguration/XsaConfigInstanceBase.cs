/*
 * Reads an XML instrument configuration once, in the constructor, and serves it through three
 * interfaces that all return this same object. The constructor fills the identity properties and
 * flags from the instrument element's attributes. It builds one process configuration per
 * processConfig element, keyed by name, plus one family configuration per distinct product family,
 * and parses appSettings. It keeps the XmlDocument so GetSection can read other sections later.
 * The current process configuration is the one the caller or the file names, and
 * SetCurrentProcessConfig can change it; a successful load publishes the instance in TheInstance
 * and sets ConfigIsLoaded, which ResetStatics clears.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml;
using Keysight.SA.InstConfInterfaces;

namespace Xsa.InstConfiguration
{
    /// <summary>
    /// Loads the instrument's configuration: by default the file xSA.config beside this assembly.
    /// Its &lt;instrument&gt; element holds the identity and the &lt;processConfig&gt; elements;
    /// &lt;appSettings&gt; and the other key/value sections are read as in a .NET config file.
    /// The last instance created is the loaded configuration.
    /// </summary>
    public class XsaConfigInstanceBase : IxSAConfiguration, IxSAConfigMaintenance, IxSASettings
    {
        public const string DefaultConfigFileName = "xSA.config";
        private const string NoProcessConfig = "N/A";

        /// <summary>
        /// Set only at the end of a constructor that did not throw, so a failed load leaves any
        /// earlier instance in place.
        /// </summary>
        protected static XsaConfigInstanceBase TheInstance;
        protected static bool ConfigIsLoaded;

        private readonly string _configFile;
        /// <summary>
        /// Kept after loading because GetSection reads its sections on each call.
        /// </summary>
        private readonly XmlDocument _document = new XmlDocument();
        private readonly NameValueCollection _appSettings;
        /// <summary>
        /// Keyed by the name attribute; a second processConfig with the same name makes Add throw,
        /// and the whole load fails.
        /// </summary>
        private readonly Dictionary<string, IxSAProcessConfiguration> _configs = new Dictionary<string, IxSAProcessConfiguration>();
        /// <summary>
        /// Gets one entry per distinct productFamily met while loading.
        /// </summary>
        private readonly Dictionary<ProductFamilyEnum, IxSAFamilyConfiguration> _familyConfigs = new Dictionary<ProductFamilyEnum, IxSAFamilyConfiguration>();
        /// <summary>
        /// Null until a name is made current.
        /// </summary>
        private ProcessConfiguration _current;

        /// <param name="currentConfig">The process configuration to make current; null for the one the file names.</param>
        /// <param name="configFile">The file to load; null for the default file.</param>
        protected XsaConfigInstanceBase(string currentConfig, string configFile, IRacHelper statusReporter)
        {
            // Assigned before anything can throw, so it is set even when the load fails.
            RegAndConfigHelper.StatusReporter = statusReporter;
            // The default path turns the assembly's CodeBase URI into a local path, so it names
            // xSA.config in the folder the assembly was loaded from.
            _configFile = configFile ?? Path.Combine(Path.GetDirectoryName(new Uri(typeof(XsaConfigInstanceBase).Assembly.CodeBase).LocalPath), DefaultConfigFileName);
            try
            {
                _document.Load(_configFile);
                // Only a direct child of the root named instrument is taken; if there is none,
                // instrument is null and the next line throws NullReferenceException, which the
                // catch reports and rethrows.
                XmlElement instrument = _document.DocumentElement["instrument"];
                // GetAttribute gives an empty string, not null, for an absent attribute, so these
                // four properties are empty rather than null in that case.
                ModelNumber = instrument.GetAttribute("modelNumber");
                ModelName = instrument.GetAttribute("modelName");
                SerialNumber = instrument.GetAttribute("serialNumber");
                HostId = instrument.GetAttribute("hostId");
                UsesSerialNumber = Flag(instrument, "usesSerialNumber", true);
                IsSecureStorageInitialized = Flag(instrument, "isSecureStorageInitialized", false);
                IsControllerSecureStorageInitialized = Flag(instrument, "isControllerSecureStorageInitialized", false);
                IsStandaloneApp = Flag(instrument, "isStandaloneApp", false);
                AllowMultiInstance = Flag(instrument, "allowMultiInstance", false);
                IsSimulatedPhysics = Flag(instrument, "isSimulatedPhysics", false);
                PhysicsImplementation = Parse(instrument, "physicsImplementation", PhysicsImplementationEnum.None);
                // GetElementsByTagName matches processConfig elements at any depth under
                // instrument, not only direct children.
                foreach (XmlElement element in instrument.GetElementsByTagName("processConfig"))
                {
                    var config = new ProcessConfiguration
                    {
                        ConfigurationName = element.GetAttribute("name"),
                        ProductFamily = Parse(element, "productFamily", ProductFamilyEnum.UNDEFINED),
                        HWStatus = Parse(element, "hwStatus", HWStatusEnum.Installed),
                        HostIdModel = element.GetAttribute("hostIdModel"),
                        HostIdSerialNumber = element.GetAttribute("hostIdSerialNumber"),
                        HostIdEnabled = Flag(element, "hostIdEnabled", false),
                        Enabled = Flag(element, "enabled", true),
                        Displayable = Flag(element, "displayable", true)
                    };
                    _configs.Add(config.ConfigurationName, config);
                    // The first configuration of a family creates its FamilyConfiguration; later
                    // ones of the same family share that entry.
                    if (!_familyConfigs.ContainsKey(config.ProductFamily))
                        _familyConfigs.Add(config.ProductFamily, new FamilyConfiguration(config.ProductFamily));
                }
                XmlNode appSettings = _document.DocumentElement["appSettings"];
                // A missing appSettings section gives an empty collection rather than null;
                // otherwise the handler builds the collection from the section's add, remove and
                // clear children.
                _appSettings = appSettings == null ? new NameValueCollection()
                    : (NameValueCollection)new NameValueSectionHandler().Create(null, null, appSettings);
                // Only null falls back to the file's currentProcessConfig attribute. An empty
                // currentConfig is kept and, like an empty attribute, leaves no configuration
                // current. A name not in _configs makes SetCurrentProcessConfig throw
                // ArgumentException.
                string current = currentConfig ?? instrument.GetAttribute("currentProcessConfig");
                if (!string.IsNullOrEmpty(current))
                    SetCurrentProcessConfig(current);
            }
            catch (Exception e)
            {
                // Every failure, including a malformed flag or enum attribute, is posted when a
                // reporter was given and then rethrown unchanged, so no half-loaded object is
                // returned or published.
                if (statusReporter != null)
                    statusReporter.PostDebugException("XsaConfigInstanceBase", "Cannot load the configuration " + _configFile,
                                                      e, false, RegAndConfigHelper.PostInstErrorEnum.Post);
                throw;
            }
            if (statusReporter != null && statusReporter.DebugSwitch.TraceInfo)
                statusReporter.ReportDebugStatus("XsaConfigInstanceBase", "Loaded " + _configFile + ", current process configuration " + CurrentProcessConfigName);
            TheInstance = this;
            ConfigIsLoaded = true;
        }

        /// <summary>The name of the loaded configuration's current process configuration, or null.</summary>
        internal static string LoadedProcessConfigName
        {
            // Unlike CurrentProcessConfigName, this gives null rather than "N/A" when no instance
            // is loaded or none is current.
            get { return TheInstance == null || TheInstance._current == null ? null : TheInstance._current.ConfigurationName; }
        }

        public IxSAConfiguration PublicInterface
        {
            get { return this; }
        }

        public IxSAConfigMaintenance MaintenanceInterface
        {
            get { return this; }
        }

        /// <summary>
        /// Clears only these two statics; RegAndConfigHelper.StatusReporter keeps its value.
        /// </summary>
        protected static void ResetStatics()
        {
            TheInstance = null;
            ConfigIsLoaded = false;
        }

        public string ModelNumber { get; set; }
        public string ModelName { get; set; }
        public string SerialNumber { get; set; }
        public string HostId { get; set; }
        public bool UsesSerialNumber { get; private set; }
        public bool IsSecureStorageInitialized { get; private set; }
        public bool IsControllerSecureStorageInitialized { get; private set; }
        public bool IsStandaloneApp { get; private set; }
        public bool AllowMultiInstance { get; private set; }
        public bool IsSimulatedPhysics { get; private set; }
        public PhysicsImplementationEnum PhysicsImplementation { get; private set; }

        public string CurrentProcessConfigName
        {
            get { return _current == null ? NoProcessConfig : _current.ConfigurationName; }
        }

        public IxSAProcessConfiguration CurrentProcessConfig
        {
            get { return _current; }
        }

        public IxSAFamilyConfiguration CurrentFamilyConfig
        {
            // The indexer throws KeyNotFoundException if the current configuration's family has no
            // entry; the constructor adds one for each family it loads.
            get { return _current == null ? null : _familyConfigs[_current.ProductFamily]; }
        }

        public IxSASettings Settings
        {
            get { return this; }
        }

        public NameValueCollection AppSettings
        {
            // Returns the same collection each time, so a change made through it is seen by every
            // later reader; nothing writes it back to the file.
            get { return _appSettings; }
        }

        /// <summary>The section's key/value pairs, or null. Each call reads a copy, as Mono's handler takes the attributes it reads off the node.</summary>
        public IDictionary GetSection(string sectionName)
        {
            XmlNode section = _document.DocumentElement[sectionName];
            // An absent section gives null. Each call builds a new dictionary, so changes to one
            // result are not seen by the next call or saved.
            return section == null ? null : (IDictionary)new DictionarySectionHandler().Create(null, null, section.CloneNode(true));
        }

        public Dictionary<string, IxSAProcessConfiguration> Configs
        {
            // The live dictionary: entries added here become selectable by
            // SetCurrentProcessConfig. They must be ProcessConfiguration objects, because the
            // casts in this class expect that type.
            get { return _configs; }
        }

        public Dictionary<ProductFamilyEnum, IxSAFamilyConfiguration> FamilyConfigs
        {
            get { return _familyConfigs; }
        }

        public void SetCurrentProcessConfig(string configName)
        {
            IxSAProcessConfiguration config;
            // A null name makes TryGetValue throw ArgumentNullException.
            if (!_configs.TryGetValue(configName, out config))
                throw new ArgumentException("No process configuration named '" + configName + "' in " + _configFile);
            _current = (ProcessConfiguration)config;
        }

        public IProcessConfigMaintenance GetMaintenanceInterface(IxSAProcessConfiguration config)
        {
            // Null when the configuration does not implement the maintenance interface.
            return config as IProcessConfigMaintenance;
        }

        public string[] GetEnabledConfigurationNames()
        {
            // Lists the configurations whose enabled attribute was absent or true, in the
            // dictionary's enumeration order.
            return _configs.Values.Cast<ProcessConfiguration>().Where(c => c.Enabled).Select(c => c.ConfigurationName).ToArray();
        }

        public bool IsProcessConfigDisplayable(string configName)
        {
            IxSAProcessConfiguration config;
            // An unknown name gives false instead of throwing.
            return _configs.TryGetValue(configName, out config) && ((ProcessConfiguration)config).Displayable;
        }

        public IxSAProcessConfiguration GetConfiguration(string configName)
        {
            IxSAProcessConfiguration config;
            // Null for an unknown name.
            return _configs.TryGetValue(configName, out config) ? config : null;
        }

        public string GetConfigFileFolder()
        {
            // A relative config path is resolved against the current directory at the time of this
            // call, which can differ from the one at load time.
            return Path.GetDirectoryName(Path.GetFullPath(_configFile));
        }

        private static bool Flag(XmlElement element, string name, bool defaultValue)
        {
            string text = element.GetAttribute(name);
            // An absent or empty attribute gives the default. Otherwise bool.Parse accepts only
            // true or false, in any case, so enabled="yes" throws FormatException and fails the
            // load.
            return text.Length == 0 ? defaultValue : bool.Parse(text);
        }

        private static T Parse<T>(XmlElement element, string name, T defaultValue)
        {
            string text = element.GetAttribute(name);
            // Enum.Parse ignores case and also accepts numeric strings, so hwStatus="installed"
            // gives HWStatusEnum.Installed. A name that is not a member throws ArgumentException
            // and fails the load.
            return text.Length == 0 ? defaultValue : (T)Enum.Parse(typeof(T), text, true);
        }
    }
}
