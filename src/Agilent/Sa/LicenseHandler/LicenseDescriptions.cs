/*
 * Builds a map from uppercased license feature names to human-readable descriptions by reading
 * every LicenseMetadata*.xml file found in the ALM, ACCL and CDF install folders. The constructor
 * loads everything once, and GetDescription then only reads the map. Failures go to the optional
 * callback and are never rethrown, so a half-loaded or empty map is a normal outcome. When the
 * same feature is listed more than once, the first description read is kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Xml;

using Agilent.SA.Utils;

namespace Agilent.SA.LicenseHandler
{
    public class LicenseDescriptions
    {

        #region [---  Fields  ---]

        private const string LicenseMetadataFile_Extension = "xml";
        private const string LicenseMetadataFile_BaseName = "LicenseMetadata";
        private const string LicenseMetadataFile_SearchPattern = "LicenseMetadata*.xml";
        /// <summary>
        /// Both folders are looked up once, when the type is first used, and may be null or empty
        /// if not found; the checks below skip them in that case.
        /// </summary>
        private static readonly string LicenseMetadataFile_DefaultCdfDirectory = UserUtil.FindFolderInProgramFiles(@"Agilent\CDF\Bin");
        private static readonly string LicenseMetadataFile_DefaultAcclDirectory = UserUtil.FindFolderInProgramFiles(@"Agilent\ACCL\Licensing\bin");

        private TraceSwitch m_debug;

        /// <summary>
        /// Contains the dictionary of license description mappings
        /// </summary>
        private Dictionary<string, string> m_licenseDictionary = new Dictionary<string, string>();

        /// <summary>
        /// where to publish Exceptions, so LMDotNet can log them... if they
        /// are non-null
        /// </summary>
        private System.Action<Exception, string, EventLogEntryType> m_onException; 
        #endregion


        #region [---  Methods  ---]

        public LicenseDescriptions(TraceSwitch debugSwitch, Action<Exception, string, EventLogEntryType> onException)
        {
            m_debug = debugSwitch;
            m_onException = onException;
            // Any exception that escapes loading (a bad file, say) ends the loading of the
            // remaining files and is reported here as an Error. Entries added before the failure
            // stay in the map.
            try
            {
                LoadLicenseMetaData();
            }
            catch (Exception e)
            {
                FireException(e, "LicenseMetadata Initialization", EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Fires our exception handler, if it is non-null
        /// e != null, message may be null
        /// </summary>
        /// <param name="e"></param>
        /// <param name="message"></param>
        /// <param name="severity"></param>
        private void FireException(Exception e, string message, EventLogEntryType severity)
        {
            // With no callback, the exception is simply dropped.
            if (m_onException != null)
                m_onException(e, message, severity);
        }

        /// <summary>
        /// Loads the License Metadata
        /// Get the license descriptions, we need to open up the xml that comes
        /// with the Agilent License Manager and create a dictionary of the descriptions,
        /// and populate the label when the pick box is updated
        /// </summary>
        private void LoadLicenseMetaData()
        {
            // The order of this list sets precedence: ALM files, then ACCL, then CDF. A feature
            // found in an earlier file keeps that file's description.
            List<string> licenseXmlFilesToTry = new List<string>();

            // Check for ALM install directory
            string almLocation = UserUtil.FindFileInProgramFiles(@"\Agilent\Agilent License Manager\Agilent License Manager.exe");
            // The executable path is reduced to its folder before searching. A folder that can't
            // be listed is reported as a Warning, and the other folders are still tried.
            if (!string.IsNullOrEmpty(almLocation))
            {
                almLocation = Path.GetDirectoryName(almLocation);
                if (Directory.Exists(almLocation))
                {
                    try
                    {
                        // Directory.GetFiles returns full paths, and Path.Combine returns its
                        // second argument when that is rooted, so each entry is the file's full
                        // path.
                        foreach (string almFiles in Directory.GetFiles(almLocation, LicenseMetadataFile_SearchPattern))
                            licenseXmlFilesToTry.Add(Path.Combine(almLocation, almFiles));
                    }
                    catch (Exception e)
                    {
                        FireException(e, "LicenseMetadata Initialization, locating ALM LicenseMetadata.xml files", EventLogEntryType.Warning);
                    }
                }
            }

            // Check for ACCL install directory
            if (!string.IsNullOrEmpty(LicenseMetadataFile_DefaultAcclDirectory) && Directory.Exists(LicenseMetadataFile_DefaultAcclDirectory))
            {
                // Same search as for ALM, in the fixed ACCL folder.
                try
                {
                    foreach (string acclFiles in Directory.GetFiles(LicenseMetadataFile_DefaultAcclDirectory, LicenseMetadataFile_SearchPattern))
                        licenseXmlFilesToTry.Add(Path.Combine(LicenseMetadataFile_DefaultAcclDirectory, acclFiles));
                }
                catch (Exception e)
                {
                    FireException(e, "LicenseMetadata Initialization, locating ACCL LicenseMetadata.xml files", EventLogEntryType.Warning);
                }
            }

            // Check for CDF install directory
            if (!string.IsNullOrEmpty(LicenseMetadataFile_DefaultCdfDirectory) && Directory.Exists(LicenseMetadataFile_DefaultCdfDirectory))
            {
                try
                {
                    foreach (string cdfFiles in Directory.GetFiles(LicenseMetadataFile_DefaultCdfDirectory, LicenseMetadataFile_SearchPattern))
                        licenseXmlFilesToTry.Add(Path.Combine(LicenseMetadataFile_DefaultCdfDirectory, cdfFiles));
                }
                catch (Exception e)
                {
                    FireException(e, "LicenseMetadata Initialization, locating CDF LicenseMetadata.xml files", EventLogEntryType.Warning);
                }
            }

            // Each file is parsed on its own. Hardware entries are read before software entries,
            // so a hardware description wins over a software one with the same feature name.
            foreach (string licenseXmlFile in licenseXmlFilesToTry)
            {
                if (m_debug.TraceInfo)
                {
                    Trace.WriteLine("Loading license metadata from file: " + licenseXmlFile, m_debug.DisplayName);
                }

                XmlDocument doc = new XmlDocument();
                // With no resolver, loading does not fetch external DTDs or entities that the file
                // refers to.
                doc.XmlResolver = null;
                doc.Load(licenseXmlFile);
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                nsmgr.AddNamespace("my", "http://schemas.microsoft.com/office/infopath/2003/myXSD/2005-05-15T22:01:04");

                // The XPath query needs the "my" prefix registered above. GetElementsByTagName
                // instead matches the literal qualified name "my:...", so the files must use that
                // exact prefix.
                XmlNodeList licInfo = doc.SelectNodes("//my:HWLicenseInfo", nsmgr);
                foreach (XmlElement elem in licInfo)
                {
                    XmlNodeList elemList = elem.GetElementsByTagName("my:HW_ID-FeatureName");
                    // Every info element must have a feature-name child holding text; otherwise
                    // the resulting exception stops loading as described in the constructor. Keys
                    // are uppercased so GetDescription can match feature names in any case.
                    string key = elemList[0].FirstChild.Value.ToString().ToUpper();

                    // An existing key is left alone, so the first description read wins.
                    if (m_licenseDictionary.ContainsKey(key))
                    {
                    }
                    else
                    {
                        elemList = elem.GetElementsByTagName("my:HW_Description");
                        string description = elemList[0].FirstChild.Value.ToString();
                        m_licenseDictionary.Add(key, description);
                    }
                }

                // Software entries follow the same rules, using the SW_ tag names.
                licInfo = doc.SelectNodes("//my:SWLicenseInfo", nsmgr);
                foreach (XmlElement elem in licInfo)
                {
                    XmlNodeList elemList = elem.GetElementsByTagName("my:SW_ID-FeatureName");
                    string key = elemList[0].FirstChild.Value.ToString().ToUpper();

                    if (m_licenseDictionary.ContainsKey(key))
                    {
                    }
                    else
                    {
                        elemList = elem.GetElementsByTagName("my:SW_Description");
                        string description = elemList[0].FirstChild.Value.ToString();
                        m_licenseDictionary.Add(key, description);
                    }
                }
            }

        }

        public string GetDescription(string feature)
        {
            string desc = null;
            // Change the string to all uppercase so it works
            feature = feature.ToUpper();
            // Returns null for an unknown feature or if loading failed. A null feature throws on
            // the ToUpper call above.
            if (m_licenseDictionary.ContainsKey(feature))
            {
                desc = m_licenseDictionary[feature];
            }
            return desc;
        }

        public override string ToString()
        {
            // Shows how many descriptions were loaded, which tells at a glance whether loading
            // succeeded.
            return string.Format("{0} count={1}", GetType().Name, m_licenseDictionary.Count);
        }

        #endregion

    }

}
