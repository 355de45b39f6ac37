using Agilent.SA.InstInterfaces;

namespace Agilent.SA.LicenseHandlerInterfaces
{
    public static class LicenseHandlerHelper
    {
        /// <summary>The license handler registered as the ILicenseHandler service, or null.</summary>
        public static ILicenseHandler GetLicenseHandler()
        {
            return InstrumentServiceProvider.GetService<ILicenseHandler>();
        }
    }
}
