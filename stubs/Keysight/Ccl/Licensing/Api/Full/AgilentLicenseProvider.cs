// Stand-in for the installed-license store's library (see README). The store is a folder of .lic
// files on this machine, named by the "LicenseStore.Path" setting of the program's App.config
// (default: LicenseStore in the user's local application data). Each license of a file dropped into
// the folder is filed as "<feature> <version>.lic"; while the store runs, it raises the
// installed, removed and expired events as files come and go and licenses expire, and the time
// rollback event when the clock goes back. The vendor's signature check is not here: TryValidate
// refuses every license, so no license is ever valid through this store.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;

namespace Keysight.Ccl.Licensing.Api.Full
{
    public static class AgilentLicenseProvider
    {
        private const string PathSetting = "LicenseStore.Path";
        private const string Extension = ".lic";
        private const int PollMs = 1000;
        private static readonly TimeSpan RollbackTolerance = TimeSpan.FromMinutes(1);

        private static readonly object _lock = new object();
        private static string _licensePath;
        private static Timer _poll;
        private static Dictionary<string, AgilentLicense> _known = new Dictionary<string, AgilentLicense>();
        private static HashSet<string> _expired = new HashSet<string>();
        private static DateTime _lastSeen;

        public static event Action<AgilentLicense> LicenseInstalledEvent;
        public static event Action<AgilentLicense> LicenseRemovedEvent;
        public static event Action<AgilentLicense> LicenseExpiredEvent;
        public static event Action TimeRollbackEvent;

        /// <summary>The store's folder: the setting, or the default under the user's application data.</summary>
        public static string LicensePath
        {
            get
            {
                if (_licensePath == null)
                {
                    string setting = ConfigurationManager.AppSettings[PathSetting];
                    _licensePath = string.IsNullOrEmpty(setting)
                        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LicenseStore")
                        : setting;
                }
                return _licensePath;
            }
            internal set { _licensePath = value; }
        }

        /// <summary>This machine's id: its first network adapter address, else its name.</summary>
        public static string HostId
        {
            get
            {
                try
                {
                    string address = NetworkInterface.GetAllNetworkInterfaces()
                        .Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                        .Select(nic => nic.GetPhysicalAddress().ToString())
                        .Where(text => text.Trim('0').Length > 0)
                        .OrderBy(text => text, StringComparer.Ordinal)
                        .FirstOrDefault();
                    if (address != null)
                        return address;
                }
                catch (NetworkInformationException)
                {
                }
                return Environment.MachineName;
            }
        }

        /// <summary>Opens the store; an ArgumentException when its folder cannot be used.</summary>
        public static void Init()
        {
            try
            {
                Directory.CreateDirectory(LicensePath);
            }
            catch (Exception ex)
            {
                throw new ArgumentException("The license folder cannot be used: " + LicensePath, ex);
            }
            lock (_lock)
            {
                FileDroppedLicenses();
                _known = Scan();
                _expired = new HashSet<string>();
                _lastSeen = DateTime.Now;
                if (_poll == null)
                    _poll = new Timer(Poll, null, PollMs, PollMs);
            }
        }

        public static void Finish()
        {
            lock (_lock)
            {
                if (_poll != null)
                    _poll.Dispose();
                _poll = null;
            }
        }

        public static IEnumerable<AgilentLicense> InstalledFeatureDefinitions()
        {
            lock (_lock)
                return Scan().Values.ToArray();
        }

        /// <summary>The signature check is the vendor's and is not here: no license is valid.</summary>
        public static bool TryValidate(string feature, string version)
        {
            return false;
        }

        /// <summary>The licenses in the folder, each by its file, itself and its signature.</summary>
        private static Dictionary<string, AgilentLicense> Scan()
        {
            Dictionary<string, AgilentLicense> licenses = new Dictionary<string, AgilentLicense>();
            foreach (string file in Directory.GetFiles(LicensePath, "*" + Extension))
            {
                try
                {
                    foreach (AgilentLicense license in AgilentLicense.Parse(File.ReadAllText(file)))
                        licenses[Path.GetFileName(file) + "|" + license + "|" + license.Signature] = license;
                }
                catch (IOException)
                {
                    // Being written or removed: the next scan sees it.
                }
            }
            return licenses;
        }

        /// <summary>
        /// Files each license of a dropped file as "&lt;feature&gt; &lt;version&gt;.lic", the text of
        /// its FEATURE with the continuation lines, replacing the license that name had.
        /// </summary>
        private static void FileDroppedLicenses()
        {
            foreach (string file in Directory.GetFiles(LicensePath, "*" + Extension))
            {
                try
                {
                    Dictionary<string, string> features = new Dictionary<string, string>();
                    foreach (AgilentLicense license in AgilentLicense.Parse(File.ReadAllText(file)))
                        features[FileName(license)] = license.Text;
                    if (features.Count == 0 || features.Count == 1 && features.ContainsKey(Path.GetFileName(file)))
                        continue;
                    foreach (KeyValuePair<string, string> feature in features)
                        File.WriteAllText(Path.Combine(LicensePath, feature.Key), feature.Value);
                    if (!features.ContainsKey(Path.GetFileName(file)))
                        File.Delete(file);
                }
                catch (IOException)
                {
                    // Being written or removed: the next poll files it.
                }
            }
        }

        private static string FileName(AgilentLicense license)
        {
            return license.Feature + " " + license.Version + Extension;
        }

        private static void Poll(object state)
        {
            List<Action> events = new List<Action>();
            lock (_lock)
            {
                if (_poll == null)
                    return;
                DateTime now = DateTime.Now;
                if (now < _lastSeen - RollbackTolerance)
                    events.Add(() => Raise(TimeRollbackEvent));
                _lastSeen = now;

                Dictionary<string, AgilentLicense> current;
                try
                {
                    FileDroppedLicenses();
                    current = Scan();
                }
                catch (IOException)
                {
                    return;
                }
                foreach (KeyValuePair<string, AgilentLicense> pair in _known.Where(p => !current.ContainsKey(p.Key)))
                    events.Add(() => Raise(LicenseRemovedEvent, pair.Value));
                foreach (KeyValuePair<string, AgilentLicense> pair in current.Where(p => !_known.ContainsKey(p.Key)))
                    events.Add(() => Raise(LicenseInstalledEvent, pair.Value));
                foreach (KeyValuePair<string, AgilentLicense> pair in current)
                    if (pair.Value.ExpirationDateAsDateTime <= now && _expired.Add(pair.Key))
                        events.Add(() => Raise(LicenseExpiredEvent, pair.Value));
                _known = current;
            }
            foreach (Action raise in events)
                raise();
        }

        private static void Raise(Action handler)
        {
            if (handler != null)
                handler();
        }

        private static void Raise(Action<AgilentLicense> handler, AgilentLicense license)
        {
            if (handler != null)
                handler(license);
        }
    }
}
