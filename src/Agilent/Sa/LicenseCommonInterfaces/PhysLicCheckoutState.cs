namespace Agilent.SA.LicenseCommonInterfaces
{
    /// <summary>The checkout state of a license at its source.</summary>
    public enum PhysLicCheckoutState
    {
        None,
        Unknown,
        Installed,
        NotAvailable,
        NotRegistered,
        NotAvailableToCheckout,
        CheckedIn,
        LicensedForThisProcess,
        LicensedForOtherProcess
    }
}
