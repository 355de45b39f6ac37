/*
 * Exposes the option names reported by the instrument hardware as a read-only license source,
 * loading them from the platform database published by the system data service. GetOptionList and
 * IsActiveLicense both load on first use and then read the same sorted, de-duplicated set, while
 * checkout, checkin and checkout state always return fixed refusals. Loading counts as done only
 * when options are found or physics is disabled, so a query after an unsuccessful attempt tries
 * again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Collections;
using Agilent.SA.LicenseCommonInterfaces;
using Agilent.SA.LicenseHandlerInterfaces;
using Agilent.SA.InstInterfaces;
using Agilent.Sa.SystemBase;
using Keysight.SA.InstConfInterfaces;


namespace Agilent.SA.LicenseHandler
{
    /// <summary>
    /// Cache for seeing licenses that come from the hardware.
    /// </summary>
    internal class PhysicsLicenseCache: IPhysicalLicenseSource, IPhysicalLicenseProvider
    {
        /// <summary>
        /// License cache for hardware provided licenses
        /// </summary>
        public PhysicsLicenseCache(string model)
        {
            _model = model;
        }

        public string[] GetOptionList()
        {
            string[] options = null;
            lock (_stateLock)
            {
                // The first caller loads the options inside the lock, so concurrent callers of
                // this method wait for a single load.
                if (!_hwOptionsLoaded)
                    LoadFromPhysics();
                // Copying into a new array gives the caller a snapshot that later loads cannot
                // change.
                options = new string[_hwOptionList.Count];
                _hwOptionList.CopyTo(options);
            }
            return options;
        }

        #region IPhysicalLicenseProvider Members

        /// <summary>
        /// Read-only.
        /// </summary>
        public bool AllowsCheckout
        {
            get { return false; }
        }


        /// <summary>
        /// This method specifically excludes the model from the feature. 
        /// For example, model = N9344C, but the license feature is 'N9344C-DPO', it will be checked as if the feature is only 'DPO'.
        /// If the feature does not start with the model, it is checked as it is.
        /// </summary>
        public bool IsActiveLicense(PhysicalLicenseKey licenseKey)
        {
            if (licenseKey == null)
                return false;
            else if (string.IsNullOrEmpty(licenseKey.Feature))
                return false;

            if (!_hwOptionsLoaded)
                LoadFromPhysics();
            string feature = licenseKey.Feature;
            // Example: with model "N9344C", the feature "n9344c-DPO" matches the prefix regardless
            // of case, loses six characters to become "-DPO", then loses the dash to become "DPO".
            // A feature such as "DPO" that lacks the prefix is looked up unchanged.
            if (feature.StartsWith(_model, StringComparison.InvariantCultureIgnoreCase))
            {
                feature = feature.Substring(_model.Length);
                if (feature.StartsWith("-"))
                {
                    feature = feature.Substring(1);
                }
            }
            // The set uses its default string comparer, so the remaining option text must match in
            // case even though the model prefix did not.
            return _hwOptionList.Contains(feature);
        }




        /// <summary>
        /// Name for this physics source
        /// </summary>
        public string Name
        {
            get { return ProviderSource.ToString(); }
        }

        public LicenseSourceEnum ProviderSource
        {
            get { return LicenseSourceEnum.Physics; }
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
            return PhysLicCheckoutState.Unknown;
        }
        #endregion

        /// <summary>
        /// LoadFromPhysics gets the platform DB, if available, and extracts the options from it.
        /// </summary>
        private void LoadFromPhysics()
        {
            if (_hwOptionsLoaded)
                return;


            // The timer may be null when tracing is off, which is why the finally block checks it.
            LicenseHandler.DiagTimer diag = LicenseHandler.DiagTimer.ConditionallyCreateTimer("Caching Physics Licenses", "", TraceLevel.Verbose, false);
            try
            {
                // Neither the None nor the MeasApp physics implementation reads a hardware
                // database, so the cache is marked loaded with no options and is not retried.
                if (xSAConfiguration.Instance.PhysicsImplementation == PhysicsImplementationEnum.None)
                {
                    _hwOptionsLoaded = true;
                    return;
                }
                if (xSAConfiguration.Instance.PhysicsImplementation == PhysicsImplementationEnum.MeasApp)
                {
                    _hwOptionsLoaded = true;
                    return;
                }
                ISystemDataService service = InstrumentServiceProvider.GetService<ISystemDataService>();
                // These early returns leave the loaded flag false, so the next query tries again.
                if (service == null)
                    return;
                if (!service.DataDictionary.Contains("PlatformDatabase"))
                    return;
                Hashtable platformDatabase = service.DataDictionary["PlatformDatabase"] as Hashtable;
                if (platformDatabase == null)
                    return;

                if (!platformDatabase.ContainsKey("Options"))
                    return;
                string[] physicsOptions = platformDatabase["Options"] as string[];
                if (physicsOptions == null)
                    return;

                // Options are added only as a set, so repeated names appear once.
                _hwOptionsLoaded = true;

                foreach (string option in physicsOptions)
                {
                    if (!_hwOptionList.Contains(option))
                        _hwOptionList.Add(option);
                }
            }
            catch
            {
            }
            finally
            {
                if (diag != null)
                {
                    // Example trace text: "Loaded=True, Count=2, Options=A|B". With no options the
                    // Options part is omitted.
                    string optionslist = _hwOptionList.Count > 0 ? ", Options=" + string.Join("|", _hwOptionList) : string.Empty;
                    diag.Stop(string.Format("Loaded={0}, Count={1}{2}", _hwOptionsLoaded, _hwOptionList.Count, optionslist));
                }
            }
        }

        /// <summary>
        /// This set holds the sorted, unique hardware option names. It is only ever added to.
        /// </summary>
        private SortedSet<string> _hwOptionList = new SortedSet<string>();

        private object _stateLock = new object();
        /// <summary>
        /// This flag is true once options were read or physics is known to provide none.
        /// </summary>
        private bool _hwOptionsLoaded = false;
        private string _model = null;
    }
}
