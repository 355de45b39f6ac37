using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.SA.InstInterfaces;
using Agilent.SA.LicenseCommonInterfaces;
using Agilent.SA.LicenseHandlerInterfaces;
using Agilent.SA.LogicalLicenseInterfaces;
using Agilent.SA.PhysicalLicenseInterfaces;
using Agilent.SA.PhysicalLicenses;

namespace Agilent.SA.LogicalLicenses
{
    /// <summary>
    /// Base of the logical licenses that the license handler loads from the applications' license
    /// plug-ins. A logical license is valid when every physical license it depends on is licensed
    /// through the handler; one that depends on none is valid (a mode that comes with the
    /// instrument). It follows the changes of those physical licenses and raises Changed.
    /// A subclass names its feature and the physical licenses it depends on in its parameterless
    /// constructor, e.g. <c>base("MODE", "MODE-ID", "Mode Name", "OPTION-FEATURE")</c>.
    /// </summary>
    public abstract class LogicalLicenseBase : ILogicalLicense, IDisposable
    {
        private readonly object _stateLock = new object();
        private readonly SortedSet<PhysicalLicenseKey> _dependentLicenses;
        private ILicenseHandler _handler;
        private bool _state;

        /// <param name="dependentLicenses">Each "FEATURE[:VERSION]"; without a version, any version.</param>
        protected LogicalLicenseBase(string feature, string id, string displayFeature, params string[] dependentLicenses)
        {
            Feature = feature;
            Id = id;
            DisplayFeature = displayFeature;
            _dependentLicenses = new SortedSet<PhysicalLicenseKey>(dependentLicenses.Select(text => new PhysicalLicenseKey(text, true)));
            _state = _dependentLicenses.Count == 0;
        }

        public string Feature { get; private set; }

        public string Id { get; private set; }

        public string DisplayFeature { get; private set; }

        public virtual string VersionText { get { return PhysicalLicenseKey.DefaultVersion; } }

        public virtual object Property { get { return null; } }

        public string PublicKeyToken { get; set; }

        public SortedSet<PhysicalLicenseKey> DependentLicenses { get { return _dependentLicenses; } }

        /// <summary>
        /// Whether the license is valid. The handler sets it when a service license enables one
        /// of the physical licenses it depends on; a later change of those licenses sets it again
        /// by the rule.
        /// </summary>
        public bool State
        {
            get { return _state; }
            set
            {
                bool changed;
                lock (_stateLock)
                {
                    changed = _state != value;
                    _state = value;
                }
                if (changed)
                    OnChanged();
            }
        }

        public event EventHandler Changed;

        /// <summary>Finds the handler, follows the dependent physical licenses and sets State.</summary>
        public virtual void Initialize()
        {
            Unsubscribe();
            _handler = LicenseHandlerHelper.GetLicenseHandler();
            if (_handler != null)
            {
                foreach (PhysicalLicenseKey key in _dependentLicenses)
                {
                    _handler.SubscribeToPhysicalLicenseGroup(key.Feature, GroupByEnum.Feature, OnPhysicalLicenseGroupChanged);
                    _handler.SubscribeToPhysicalLicense(key, OnPhysicalLicenseChanged);
                }
            }
            Evaluate();
        }

        /// <summary>Whether the "FEATURE[:VERSION]" text names a physical license it depends on.</summary>
        public bool FeatureEnablesLicense(string featureVersionText)
        {
            return !string.IsNullOrWhiteSpace(featureVersionText) && DependsOn(new PhysicalLicenseKey(featureVersionText, true));
        }

        public virtual bool EnablesForUI(UiType uiType)
        {
            return true;
        }

        public void Dispose()
        {
            Unsubscribe();
        }

        public override string ToString()
        {
            return string.Format("{0}, State={1}", Feature, State);
        }

        protected virtual void OnChanged()
        {
            EventHandler changed = Changed;
            if (changed != null)
                changed(this, EventArgs.Empty);
        }

        /// <summary>Sets State by the rule over the dependent physical licenses.</summary>
        protected void Evaluate()
        {
            ILicenseHandler handler = _handler;
            State = _dependentLicenses.All(key => handler != null && IsLicensed(handler, key));
        }

        /// <summary>
        /// A physical license that the handler holds counts by its state, once the handler has set
        /// one; any other asks the handler's sources.
        /// </summary>
        private static bool IsLicensed(ILicenseHandler handler, PhysicalLicenseKey key)
        {
            IPhysicalLicenseInfo license = handler.GetPhysicalLicenseInfo(key);
            if (license != null && license.State != PhysicalLicenseState.Unknown)
                return PhysicalLicenseBase.IsActive(license.State);
            return handler.IsLicenseInstalled(key);
        }

        private bool DependsOn(PhysicalLicenseKey key)
        {
            return _dependentLicenses.Any(dep => string.Equals(dep.Feature, key.Feature, StringComparison.OrdinalIgnoreCase)
                                                 && (dep.MatchAnyVersion || key.MatchAnyVersion || dep.VersionText == key.VersionText));
        }

        private void OnPhysicalLicenseChanged(PhysicalLicenseKey key, PhysicalLicenseChangedEventArgs args)
        {
            Evaluate();
        }

        private void OnPhysicalLicenseGroupChanged(string groupId, PhysicalLicenseKey key, IPhysicalLicense license, PhysicalLicenseEventType eventType)
        {
            // A license that joins the table later is followed from then on.
            if (license != null && eventType == PhysicalLicenseEventType.Added && DependsOn(key))
            {
                license.Changed -= OnPhysicalLicenseChanged;
                license.Changed += OnPhysicalLicenseChanged;
            }
            Evaluate();
        }

        private void Unsubscribe()
        {
            ILicenseHandler handler = _handler;
            if (handler == null)
                return;
            foreach (PhysicalLicenseKey key in _dependentLicenses)
            {
                handler.UnSubscribeToPhysicalLicenseGroup(key.Feature, OnPhysicalLicenseGroupChanged);
                handler.UnSubscribeFromPhysicalLicense(key, OnPhysicalLicenseChanged);
            }
        }
    }
}
