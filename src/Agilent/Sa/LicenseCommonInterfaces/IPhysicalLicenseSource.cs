namespace Agilent.SA.LicenseCommonInterfaces
{
    /// <summary>A provider of physical licenses that the handler registers under its source.</summary>
    public interface IPhysicalLicenseSource : IPhysicalLicenseProvider
    {
        LicenseSourceEnum ProviderSource { get; }
    }
}
