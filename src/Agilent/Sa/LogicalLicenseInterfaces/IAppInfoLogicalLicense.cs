namespace Agilent.SA.LogicalLicenseInterfaces
{
    /// <summary>A logical license that an application's information follows.</summary>
    public interface IAppInfoLogicalLicense : ILogicalLicense
    {
    }
}
