/*
 * Declares the contract of the instrument's license handler. It covers loading and initializing
 * physical and logical licenses, answering whether and how they are licensed, and change
 * subscriptions. It also covers installing and removing license files, diagnostic and service
 * licenses, and model and firmware facts. Callers reach the single instance through
 * LicenseHandlerHelper or ILicenseHandlerFactory. Because it extends ILogicalLicenseHandler, the
 * same object also answers for logical licenses by feature.
 */
using System;
using System.Collections.Specialized;
using Agilent.SA.LicenseCommonInterfaces;
using Agilent.SA.LogicalLicenseInterfaces;
using Agilent.SA.PhysicalLicenseInterfaces;

namespace Agilent.SA.LicenseHandlerInterfaces
{
    /// <summary>
    /// The instrument's license handler: it gathers the physical licenses from their sources and
    /// answers for them and for the logical licenses built on them.
    /// </summary>
    public interface ILicenseHandler : ILogicalLicenseHandler, IDisposable
    {
        void InitializeHardwareLicenses();
        void InitializeSourceWaveformLicense();
        void InitializeSpecialLicenses();
        void LoadPhysicalLicenses(string[] nameList);
        void LoadPhysicalLicenses(string appScpiName, string asmName, StringCollection factories, string appPath = null);
        void LoadLogicalLicenses(string[] nameList);
        void LoadLogicalLicense(string codebase, string filename);
        void InitializeLogicalLicenses();
        void InitializeLogicalLicenses(ILogicalLicense licenseIn);
        void SetPhysicalLicenses(bool validate = true);

        bool IsLicenseInstalled(string groupId, GroupByEnum searchBy = GroupByEnum.All);
        bool IsLicenseInstalled(Type type);
        bool IsLicenseInstalled(IPhysicalLicenseCreationInfo createInfo, bool validate = true);
        bool IsLicenseInstalled(string feature, string ver);
        bool IsLicenseInstalled(IPhysicalLicense feature);
        /// <summary>
        /// LogicalLicenseBase calls this for a dependent key only when GetPhysicalLicenseInfo gives
        /// null or a state of Unknown, so it answers for keys the handler holds no set state for.
        /// </summary>
        bool IsLicenseInstalled(PhysicalLicenseKey key);
        PhysicalLicenseState GetPhysicalLicenseState(PhysicalLicenseKey key);
        /// <summary>
        /// Callers must allow a null result: LogicalLicenseBase checks for null before it reads
        /// State.
        /// </summary>
        IPhysicalLicenseInfo GetPhysicalLicenseInfo(PhysicalLicenseKey key);
        string GetPhysicalLicenseInfo(string option);
        PhysicalLicenseKey[] GetPhysicalLicenseList();
        PhysicalLicenseKey[] GetPhysicalLicenseList(string groupId, GroupByEnum searchBy = GroupByEnum.All);
        string[] GetInstalledPhysicalLicenseList(bool includeModelBasedFeatures);
        string[] GetInstalledDiagPhysicalLicenseList();
        string GetHardwareOptionList(bool includeModelBasedOptions);
        bool IsHardwareOption(string feature);
        string GetDescription(string feature);

        /// <summary>
        /// Removal needs the same key and delegate. LogicalLicenseBase pairs each subscription with
        /// UnSubscribeFromPhysicalLicense before it re-initializes and on Dispose, so one change
        /// does not evaluate a logical license twice.
        /// </summary>
        void SubscribeToPhysicalLicense(PhysicalLicenseKey key, PhysicalLicenseChangeEventDelegate handler);
        void UnSubscribeFromPhysicalLicense(PhysicalLicenseKey key, PhysicalLicenseChangeEventDelegate handler);
        void SubscribeSecurelyToPhysicalLicense(PhysicalLicenseKey key, PhysicalLicenseChangeEventDelegate handler, string publicKeyToken);
        void UnSubscribeSecurelyFromPhysicalLicense(PhysicalLicenseKey key, PhysicalLicenseChangeEventDelegate handler, string publicKeyToken);
        void SubscribeToAllPhysicalLicenses(PhysicalLicenseChangeEventDelegate handler);
        void UnSubscribeFromAllPhysicalLicenses(PhysicalLicenseChangeEventDelegate handler);
        /// <summary>
        /// The handler receives the group id, key, license and event type. LogicalLicenseBase
        /// subscribes by feature name with GroupByEnum.Feature. On an Added event with a non-null
        /// license it depends on, it attaches to that license's Changed event.
        /// </summary>
        void SubscribeToPhysicalLicenseGroup(string groupId, GroupByEnum groupType, PhysicalLicenseGroupChangedDelegate handler);
        /// <summary>
        /// Takes no GroupByEnum, so only the group id and the delegate identify the subscription to
        /// remove.
        /// </summary>
        void UnSubscribeToPhysicalLicenseGroup(string groupId, PhysicalLicenseGroupChangedDelegate handler);
        void SubscribeToTimeRollbackedEvent(EventHandler handler);
        void UnSubscribeFromTimeRollbackedEvent(EventHandler handler);

        bool ConnectedToLicenseService { get; }
        bool InstallLicenseFile(string data);
        bool InstallLicenseFile(string option, string property);
        bool RemoveLicenseFile(PhysicalLicenseKey key);
        bool RemoveLicenseFile(string option);
        bool AlpEventInProcess { get; }
        /// <summary>
        /// The timeout is in seconds and defaults to ten; the bool result is what the caller should
        /// check.
        /// </summary>
        bool WaitForAlpEventComplete(double timeoutSec = 10.0);

        void InstallDiagLicenseFile(string option);
        void RemoveDiagLicenseFile(string option);
        void HandleDiagLicenseFile(string option, bool flag);
        string GetDiagPhysicalLicenseInfo(string option);
        string GetDiagLicenseFeatureList();

        uint GetServiceChallengeCode();
        void EnableService(string featureVersionText, string passwd, string modifiers = null);
        void DisableService(string option, string passwd);
        PhysicalLicenseKey[] GetServiceList();
        bool IsServiceEnabled(string featureVersionText);

        string GetModelNumber();
        bool ModelNumberIsValid { get; }
        string FwVersion { get; }
        string GetHostId();
        DateTime GetAusDate();
    }
}
