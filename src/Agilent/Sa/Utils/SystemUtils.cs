using Agilent.SA.InstInterfaces;

namespace Agilent.SA.Utils
{
    public static class SystemUtils
    {
        /// <summary>The SCPI long name (else the SCPI name) of an installed application, or "".</summary>
        public static string GetScpiLongNameByAppName(string appName)
        {
            IApplicationFinder finder = InstrumentServiceProvider.GetService<IApplicationFinder>();
            return finder == null ? string.Empty : finder.GetScpiLongNameByAppName(appName);
        }
    }
}
