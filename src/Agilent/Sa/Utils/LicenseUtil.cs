using Agilent.SA.SystemApplication;
using Keysight.SA.InstConfInterfaces;

namespace Agilent.SA.Utils
{
    public static class LicenseUtil
    {
        /// <summary>
        /// Whether the instrument may page memory to disk. No license or setting of this program
        /// forbids it, so it is always allowed, and the memory limit includes the swap space.
        /// </summary>
        public static bool IsDiskAccessAllowed
        {
            get { return true; }
        }

        /// <summary>The product family of the instrument's model.</summary>
        public static ProductFamilyEnum InstrumentProductFamily
        {
            get { return SystemInfo.ProductFamily; }
        }
    }
}
