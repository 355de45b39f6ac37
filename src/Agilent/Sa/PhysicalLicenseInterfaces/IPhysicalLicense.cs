using Agilent.SA.LicenseCommonInterfaces;

namespace Agilent.SA.PhysicalLicenseInterfaces
{
    /// <summary>A physical license that the handler holds and keeps up to date.</summary>
    public interface IPhysicalLicense : IPhysicalLicenseInfo
    {
        new PhysicalLicenseState State { get; set; }
        new string LicenseKey { get; set; }
        string ExpirationDate { get; set; }
        string PublicKeyToken { get; set; }
        LicenseTemplateData TemplateData { get; }

        bool IsLicenseBundle { get; }
        bool IsModelBasedBundle { get; }
        /// <summary>The licenses this bundle enables; null when it is not a bundle.</summary>
        PhysicalLicenseBundleEntryInfo[] BundledLicenses { get; }
        /// <summary>The hardware options among BundledLicenses.</summary>
        PhysicalLicenseBundleEntryInfo[] BundledHwLicenses { get; }

        /// <summary>True while the license is in a licensed state.</summary>
        bool IsActiveState { get; }
        bool IsValid();
        /// <summary>Brings the state in line with what the license handler says now.</summary>
        void Validate();
        /// <summary>Takes over definition data that only the other license has.</summary>
        bool MergeDefinition(IPhysicalLicense other);

        event PhysicalLicenseChangeEventDelegate Changed;
        void Notify();
        void Notify(PhysicalLicenseEventType eventType);
    }
}
