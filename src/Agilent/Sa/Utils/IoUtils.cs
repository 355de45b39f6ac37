using Agilent.SA.LicenseHandlerInterfaces;

namespace Agilent.SA.Utils
{
    public static class IoUtils
    {
        /// <summary>Whether the logical license of the baseband IQ inputs ("BBIQ") is valid.</summary>
        public static bool BbiqIsLicensed
        {
            get
            {
                ILicenseHandler handler = LicenseHandlerHelper.GetLicenseHandler();
                return handler != null && handler.IsValid("BBIQ");
            }
        }
    }
}
