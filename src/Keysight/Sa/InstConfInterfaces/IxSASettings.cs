using System.Collections;
using System.Collections.Specialized;

namespace Keysight.SA.InstConfInterfaces
{
    /// <summary>The settings of the instrument's configuration file.</summary>
    public interface IxSASettings
    {
        /// <summary>The appSettings; a missing key reads as null.</summary>
        NameValueCollection AppSettings { get; }

        /// <summary>The key/value section of that name, or null when the file has none.</summary>
        IDictionary GetSection(string sectionName);
    }
}
