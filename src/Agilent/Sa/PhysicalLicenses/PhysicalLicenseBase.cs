using Agilent.SA.LicenseCommonInterfaces;
using Agilent.SA.LicenseHandlerInterfaces;
using Agilent.SA.PhysicalLicenseInterfaces;

namespace Agilent.SA.PhysicalLicenses
{
    /// <summary>
    /// A physical license as the handler holds it: its state, its expiration date, the text of
    /// what enables it, and the source (Provider) that licenses it. The handler sets these from
    /// its sources and calls Notify; Validate asks the handler itself.
    /// </summary>
    public abstract class PhysicalLicenseBase : IPhysicalLicense
    {
        private readonly ILicenseHandler _handler;

        /// <param name="handler">The handler that licenses it; when null, the registered one.</param>
        protected PhysicalLicenseBase(ILicenseHandler handler, PhysicalLicenseKey key)
        {
            _handler = handler;
            Key = key;
            TemplateData = new LicenseTemplateData(key.Feature);
            State = PhysicalLicenseState.Unknown;
            ExpirationDate = string.Empty;
            LicenseKey = string.Empty;
        }

        public PhysicalLicenseKey Key { get; private set; }

        public string Feature { get { return Key.Feature; } }

        public LicenseTemplateData TemplateData { get; private set; }

        public string PublicKeyToken { get; set; }

        public PhysicalLicenseState State { get; set; }

        public string ExpirationDate { get; set; }

        /// <summary>What enables the license: a signature, or a text such as "enabled by X".</summary>
        public string LicenseKey { get; set; }

        /// <summary>The source that licensed it last.</summary>
        public IPhysicalLicenseProvider Provider { get; set; }

        public virtual bool IsLicenseBundle { get { return false; } }

        public virtual bool IsModelBasedBundle { get { return false; } }

        public virtual PhysicalLicenseBundleEntryInfo[] BundledLicenses { get { return null; } }

        public virtual PhysicalLicenseBundleEntryInfo[] BundledHwLicenses { get { return null; } }

        public bool IsActiveState { get { return IsActive(State); } }

        /// <summary>A license is valid while it is in a licensed state.</summary>
        public bool IsValid()
        {
            return IsActiveState;
        }

        /// <summary>
        /// Asks the handler whether a source licenses it now. A license that no source licenses
        /// any more becomes Invalid (an Expired or removed one keeps that state); one that a source
        /// licenses and that is not in a licensed state yet becomes ValidNonFloat.
        /// </summary>
        public void Validate()
        {
            ILicenseHandler handler = _handler ?? LicenseHandlerHelper.GetLicenseHandler();
            bool licensed = handler != null && handler.IsLicenseInstalled(this);
            if (licensed && !IsActiveState)
                State = PhysicalLicenseState.ValidNonFloat;
            else if (!licensed && (IsActiveState || State == PhysicalLicenseState.Unknown))
                State = PhysicalLicenseState.Invalid;
        }

        public virtual bool MergeDefinition(IPhysicalLicense other)
        {
            return false;
        }

        public event PhysicalLicenseChangeEventDelegate Changed;

        public void Notify()
        {
            Notify(PhysicalLicenseEventType.Updated);
        }

        public void Notify(PhysicalLicenseEventType eventType)
        {
            PhysicalLicenseChangeEventDelegate changed = Changed;
            if (changed != null)
                changed(Key, new PhysicalLicenseChangedEventArgs(eventType, State));
        }

        public virtual string StateSummary
        {
            get
            {
                return string.Format("{0}, State={1}, Expires={2}, EnabledBy='{3}', Source={4}", Key, State,
                                     ExpirationDate, LicenseKey, Provider == null ? "none" : Provider.Name);
            }
        }

        public override string ToString()
        {
            return Key.ToString();
        }

        internal static bool IsActive(PhysicalLicenseState state)
        {
            return state == PhysicalLicenseState.ValidNonFloat || state == PhysicalLicenseState.Installed
                || state == PhysicalLicenseState.CheckedIn || state == PhysicalLicenseState.CheckedOut;
        }
    }
}
