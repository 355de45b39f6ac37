namespace Agilent.SA.LicenseCommonInterfaces
{
    /// <summary>The result of validating an installed license file.</summary>
    public enum InstalledLicenseValidationEnum
    {
        ValidityUnknown,
        Valid,
        Invalid
    }
}
