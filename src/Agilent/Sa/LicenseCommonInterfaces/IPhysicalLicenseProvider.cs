namespace Agilent.SA.LicenseCommonInterfaces
{
    /// <summary>A source that licenses physical licenses, as a physical license sees it.</summary>
    public interface IPhysicalLicenseProvider
    {
        string Name { get; }
        bool AllowsCheckout { get; }
        bool IsActiveLicense(PhysicalLicenseKey licenseKey);
        bool TryCheckout(PhysicalLicenseKey licenseKey);
        bool TryCheckin(PhysicalLicenseKey licenseKey);
        PhysLicCheckoutState GetCheckoutState(PhysicalLicenseKey licenseKey);
    }
}
