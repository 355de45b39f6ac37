using System;
using System.Collections.Generic;
using System.Threading;

using Agilent.SA.LicenseCommonInterfaces;
using Keysight.Ccl.Licensing.Api.Full;

namespace Agilent.SA.LicenseHandler
{
    /// <summary>
    /// One wrapper per installed license, identified by feature and version. Validation runs lazily
    /// on first use, and the result is kept both per instance and in a shared table keyed by that
    /// pair.
    /// </summary>
    internal class InstalledLicense : LicenseInfoBase
    {
        /// <summary>
        /// Supplied by the owning cache so that Validate can tell whether the license provider has
        /// already been torn down. It is called on every Validate.
        /// </summary>
        private Func<bool> IsAlpDisposed;

        // This is common across all instances of this class
        static private ReaderWriterLockSlim _stateLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Starts as ValidityUnknown and only moves to Valid or Invalid inside Validate. A failed
        /// attempt leaves it unknown, so the next IsValid call tries again.
        /// </summary>
        private InstalledLicenseValidationEnum _validationState = InstalledLicenseValidationEnum.ValidityUnknown;

        /// <summary>
        /// Shared by every instance and guarded by _stateLock. It lets a new wrapper for the same
        /// feature and version reuse the last result once the provider is disposed.
        /// </summary>
        static private SortedDictionary<PhysicalLicenseKey, InstalledLicenseValidationEnum> _previouslyValidatedLicenses =
                            new SortedDictionary<PhysicalLicenseKey, InstalledLicenseValidationEnum>();

        public InstalledLicense(AgilentLicense alpLicense, Func<bool> alpDisposed)
            : base(new PhysicalLicenseKey(alpLicense.Feature, alpLicense.Version), LicenseSourceEnum.ALP)
        {
            License = alpLicense;
            IsAlpDisposed = alpDisposed;
        }

        public override string Feature
        {
            get { return License.Feature; }
        }

        public AgilentLicense License
        {
            get;
            private set;
        }

        public override string Version
        {
            get { return License.Version; }
        }

        /// <summary>
        /// True only when validation has produced Valid. An unknown state triggers Validate, so
        /// this getter may call into the provider and take the write lock.
        /// </summary>
        public bool IsValid
        {
            get
            {
                InstalledLicenseValidationEnum vState = ValidationState;
                if (vState == InstalledLicenseValidationEnum.ValidityUnknown)
                {
                    vState = Validate();
                }
                return (vState == InstalledLicenseValidationEnum.Valid);
            }
        }

        /// <summary>
        /// Skips taking a new read lock when the thread already holds one. A second EnterReadLock
        /// on the same thread would throw, because the lock is created with no recursion.
        /// </summary>
        public InstalledLicenseValidationEnum ValidationState
        {
            get
            {
                if (_stateLock.IsReadLockHeld)
                {
                    return _validationState;
                }
                _stateLock.EnterReadLock();
                try
                {
                    return _validationState;
                }
                finally
                {
                    _stateLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Takes an upgradeable read lock for the whole check and upgrades to write only when a
        /// provider call is needed. A caller already holding an upgradeable or write lock re-enters
        /// without locking again, which avoids a recursion exception.
        /// </summary>
        public InstalledLicenseValidationEnum Validate()
        {
            string debugMessage = null;
            bool releaseReadLock = false;   // We might have to release the lock if we took it here
            if (!_stateLock.IsUpgradeableReadLockHeld && !_stateLock.IsWriteLockHeld)
            {
                // If we don't already have at least an upgradeable read lock, 
                // take one here
                _stateLock.EnterUpgradeableReadLock();
                releaseReadLock = true;
            }

            try
            {
                // Once the provider is disposed it is never called again. Only a result already
                // recorded in the shared table can move the state out of ValidityUnknown.
                if (IsAlpDisposed())
                {
                    // If ALP has already been disposed of
                    // Use only what the last valid state was
                    if (_validationState == InstalledLicenseValidationEnum.ValidityUnknown)
                    {
                        if (_previouslyValidatedLicenses.ContainsKey(Key))
                        {
                            _validationState = _previouslyValidatedLicenses[Key];
                            if (LicenseHandler.DebugSwitch.TraceInfo)
                            {
                                debugMessage = string.Format("TryValidate('{0}', '{1}') ALP Disposed, using last known validation state => {2}", Feature, Version, _validationState);
                            }
                        }
                        else
                        {
                            // Can't validate this license because ALP is disposed of, and we just don't know what it is
                            if (LicenseHandler.DebugSwitch.TraceInfo)
                            {
                                debugMessage = string.Format("TryValidate('{0}', '{1}') ALP Disposed, unable to validate => {2}", Feature, Version, _validationState);
                            }
                        }
                    }
                    return _validationState;
                }

                // Only an unknown state goes to the provider. A Valid or Invalid result is
                // returned as it stands until a new instance is created.
                if (_validationState == InstalledLicenseValidationEnum.ValidityUnknown)
                {
                    bool releaseWriteLock = false;   // We might have to release the lock if we took it here
                    if (!_stateLock.IsWriteLockHeld)
                    {
                        _stateLock.EnterWriteLock();
                        releaseWriteLock = true;
                    }

                    try
                    {
                        // TryValidate returning false maps to Invalid. An exception skips this
                        // assignment and the table update, which leaves the state unknown.
                        _validationState = AgilentLicenseProvider.TryValidate(License.Feature, License.Version) ?
                            InstalledLicenseValidationEnum.Valid : InstalledLicenseValidationEnum.Invalid;

                        // Remember the previous validation attempt.  We remember it here in the class instead of relying on comparing
                        // it with the one in the enclosing class because that one is per instrument and the licenses won't necessarily
                        // be validated when that one gets updated.  Since we can have multiple instances of this class, we need to
                        // reconcif this to the same state.
                        // This can be cleared by explicitly calling Validate() again later.  Or you can just create a new 
                        // instrument which will refresh that class.
                        if (_previouslyValidatedLicenses.ContainsKey(Key))
                        {
                            // The shared table is overwritten, so the newest result for a key wins
                            // across all instances.
                            _previouslyValidatedLicenses[Key] = _validationState;
                        }
                        else
                        {
                            _previouslyValidatedLicenses.Add(Key, _validationState);
                        }
                        if (LicenseHandler.DebugSwitch.TraceInfo)
                        {
                            debugMessage = string.Format("TryValidate('{0}', '{1}') => {2}", Feature, Version, _validationState);
                        }
                    }
                    catch (Exception e)
                    {
                        // The most typical causes of exceptions here are:
                        // 1) ALP is already disposed of (this is handled above, but we're also catching it here to avoid crashes on tear down)
                        // 2) ALP isn't even initialized, but has a license snapshot available
                        debugMessage = string.Format("{0} in TryValidate('{1}', '{2}'): {3}", e.GetType().Name, Feature, Version, e.Message);
                    }
                    finally
                    {
                        if (releaseWriteLock)
                        {
                            _stateLock.ExitWriteLock();
                        }
                    }
                }

                return _validationState;
            }
            finally
            {
                // Release happens only when this call took the lock, so a caller that came in
                // already holding it keeps it.
                if (releaseReadLock)
                {
                    _stateLock.ExitUpgradeableReadLock();
                }

                // Place this outside the lock protection in case it's the thing that takes so long
                if (!string.IsNullOrEmpty(debugMessage))
                {
                    // Tracing happens after the lock is released, so slow trace listeners do not
                    // block other threads waiting on _stateLock.
                    System.Diagnostics.Trace.WriteLine(debugMessage, LicenseHandler.DebugSwitch.DisplayName);
                }
            }
        }

        public override string ToString()
        {
            return string.Format("{0}, {1}", base.ToString(), _validationState);
        }
    }
}
