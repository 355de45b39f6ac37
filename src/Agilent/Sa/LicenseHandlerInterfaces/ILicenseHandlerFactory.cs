namespace Agilent.SA.LicenseHandlerInterfaces
{
    public interface ILicenseHandlerFactory
    {
        /// <summary>The one license handler of the process.</summary>
        ILicenseHandler GetInstance();
    }
}
