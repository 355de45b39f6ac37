using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Agilent.SA.LogicalLicenseInterfaces;

namespace Agilent.SA.InstInterfaces
{
    /// <summary>
    /// One installed application as its descriptor (or, for an external application, its
    /// registry key) describes it: names, assemblies, licenses, help and memory estimates.
    /// </summary>
    public class ApplicationInfo : IApplicationInfo
    {
        private static readonly char[] ListSeparators = new char[] { ',', ';' };

        private readonly StringCollection _physicalLicenses = new StringCollection();
        private readonly StringCollection _logicalLicenses = new StringCollection();
        private readonly StringCollection _physicalLicenseFactories = new StringCollection();
        private readonly StringCollection _requiredHwCapabilities = new StringCollection();
        private readonly StringCollection _dependentApps = new StringCollection();
        private readonly List<string> _measurements = new List<string>();
        private ILogicalLicense _logicalLicenseInfo;

        public ApplicationInfo()
        {
            Enabled = true;
        }

        public string Name { get; set; }
        public string LegacyName { get; set; }
        public string Key { get; set; }
        /// <summary>The application's folder, with a trailing separator.</summary>
        public string Codebase { get; set; }
        public string AssemblyName { get; set; }
        public string ViewAssemblyName { get; set; }
        public string ViewAssemblyNameWpf { get; set; }
        public string Title { get; set; }
        public string Titles { get; set; }
        public string ScpiName { get; set; }
        public string ScpiLongName { get; set; }
        public string ApplicationImplementor { get; set; }
        public string ViewImplementor { get; set; }
        public string ViewImplementorWpf { get; set; }
        public int ApplicationID { get; set; }
        public string LogicalLicense { get; set; }
        public string PhysicalLicense { get; set; }
        public string HelpFileName { get; set; }
        public string HelpWindowTitle { get; set; }
        public int HelpContext { get; set; }
        public string ExternalModule { get; set; }
        public string ExternalModuleArgs { get; set; }
        /// <summary>The id and the display text of the application's logical license.</summary>
        public string Feature { get; set; }
        public string Label { get; set; }
        public bool BuiltIn { get; set; }
        public bool InstrumentControl { get; set; }
        public bool PhysicalLicensesInitialized { get; set; }
        public bool LogicalLicensesInitialized { get; set; }
        /// <summary>The application's place in the Mode menu.</summary>
        public int Order { get; set; }
        public long EstimatedMemoryGrowth { get; set; }
        public long EstimatedMemoryMaxUsage { get; set; }
        public string ActiveMeasurement { get; set; }

        /// <summary>
        /// Whether the application's license enables it: true until a logical license is
        /// followed, then that license's state.
        /// </summary>
        public bool Enabled { get; private set; }

        public StringCollection PhysicalLicenses { get { return _physicalLicenses; } }
        public StringCollection LogicalLicenses { get { return _logicalLicenses; } }
        public StringCollection PhysicalLicenseFactories { get { return _physicalLicenseFactories; } }
        public StringCollection RequiredHwCapabilities { get { return _requiredHwCapabilities; } }
        public StringCollection DependentApps { get { return _dependentApps; } }
        public List<string> Measurements { get { return _measurements; } }

        // Each list comes from one descriptor value whose items are separated by ',' or ';'.
        public void SetPhysicalLicenses(string list) { SetList(_physicalLicenses, list); }
        public void SetLogicalLicenses(string list) { SetList(_logicalLicenses, list); }
        public void SetPhysicalLicenseFactories(string list) { SetList(_physicalLicenseFactories, list); }
        public void SetRequiredHwCapabilities(string list) { SetList(_requiredHwCapabilities, list); }
        public void SetDependentApps(string list) { SetList(_dependentApps, list); }

        public void AddMeasurementInfo(IEnumerable<string> measurements)
        {
            if (measurements != null)
                _measurements.AddRange(measurements);
        }

        /// <summary>Enabled follows the state of the application's logical license from now on.</summary>
        public void SubscribeToLogicalLicense(IAppInfoLogicalLicense license)
        {
            if (_logicalLicenseInfo != null)
                _logicalLicenseInfo.Changed -= OnLogicalLicenseChanged;
            _logicalLicenseInfo = license;
            _logicalLicenseInfo.Changed += OnLogicalLicenseChanged;
            Enabled = license.State;
        }

        /// <summary>Whether the application answers to the SCPI name, short or long, in any case.</summary>
        public bool HasScpiName(string scpiName)
        {
            return string.Equals(ScpiName, scpiName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(ScpiLongName, scpiName, StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString()
        {
            return Name;
        }

        private void OnLogicalLicenseChanged(object sender, EventArgs e)
        {
            Enabled = _logicalLicenseInfo.State;
        }

        private static void SetList(StringCollection target, string list)
        {
            target.Clear();
            if (string.IsNullOrEmpty(list))
                return;
            foreach (string item in list.Split(ListSeparators, StringSplitOptions.RemoveEmptyEntries))
            {
                if (item.Trim().Length > 0)
                    target.Add(item.Trim());
            }
        }
    }
}
