using System.Collections.Specialized;
using System.Configuration;
using Agilent.SA.InstInterfaces;
using Keysight.SA.InstConfInterfaces;

namespace Agilent.SA.Utils
{
    /// <summary>Settings of the instrument's configuration.</summary>
    public static class XsaConfigUtil
    {
        /// <summary>
        /// The appSettings of the loaded instrument configuration, or of the program's own .config
        /// while none is loaded. A missing key reads as null.
        /// </summary>
        public static NameValueCollection AppSettings
        {
            get
            {
                IxSAConfiguration config = InstrumentServiceProvider.GetService<IxSAConfiguration>();
                return config != null ? config.Settings.AppSettings : ConfigurationManager.AppSettings;
            }
        }
    }
}
