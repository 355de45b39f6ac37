// Stand-in for the installed-license store's library (see README): one FEATURE line of a license
// file, as the license handler writes it:
//   FEATURE <feature> <vendor> <version> <dd-mmm-yyyy|permanent> uncounted HOSTID=VDH=[T]<host id>
//   [SN=<serial>] TS_OK SIGN="<signature>"
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Keysight.Ccl.Licensing.Api.Full
{
    public class AgilentLicense
    {
        private const string Permanent = "permanent";

        private AgilentLicense()
        {
        }

        public string Feature { get; private set; }
        public string Version { get; private set; }
        /// <summary>"permanent" or dd-mmm-yyyy, as in the file.</summary>
        public string ExpirationDate { get; private set; }
        /// <summary>DateTime.MaxValue when permanent.</summary>
        public DateTime ExpirationDateAsDateTime { get; private set; }
        public string Signature { get; private set; }
        public bool Transportable { get; private set; }
        public string SerialNumber { get; private set; }
        /// <summary>Every license of the store is in a file on this machine.</summary>
        public bool IsServedRemotely { get { return false; } }
        public bool IsCountedLicense { get; private set; }
        /// <summary>A license file on this machine serves an uncounted license only.</summary>
        public bool IsUsableLocally { get { return !IsCountedLicense; } }

        /// <summary>The FEATURE line's text, with its continuation lines, as the file had it.</summary>
        internal string Text { get; private set; }

        /// <summary>The FEATURE lines of a license file's text.</summary>
        internal static IEnumerable<AgilentLicense> Parse(string text)
        {
            foreach (string line in Regex.Split(text, @"(?<!\\\r?)\n"))
            {
                List<string> fields = Split(Regex.Replace(line, @"\s*\\\r?\n\s*", " "));
                if (fields.Count >= 6 && fields[0] == "FEATURE")
                {
                    AgilentLicense license = FromFields(fields);
                    license.Text = line.TrimEnd('\r');
                    yield return license;
                }
            }
        }

        private static AgilentLicense FromFields(List<string> fields)
        {
            AgilentLicense license = new AgilentLicense
            {
                Feature = fields[1],
                Version = fields[3],
                ExpirationDate = fields[4],
                ExpirationDateAsDateTime = DateTime.MaxValue,
                IsCountedLicense = !fields[5].Equals("uncounted", StringComparison.OrdinalIgnoreCase),
                Signature = string.Empty,
                SerialNumber = string.Empty
            };
            DateTime expiry;
            if (!license.ExpirationDate.Equals(Permanent, StringComparison.OrdinalIgnoreCase))
                license.ExpirationDateAsDateTime = DateTime.TryParseExact(license.ExpirationDate, "d-MMM-yyyy",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out expiry) ? expiry : DateTime.MinValue;
            for (int i = 6; i < fields.Count; i++)
            {
                string field = fields[i];
                if (field.StartsWith("HOSTID=", StringComparison.OrdinalIgnoreCase))
                    license.Transportable = field.StartsWith("HOSTID=VDH=T", StringComparison.OrdinalIgnoreCase);
                else if (field.StartsWith("SN=", StringComparison.OrdinalIgnoreCase))
                    license.SerialNumber = field.Substring(3);
                else if (field.StartsWith("SIGN=", StringComparison.OrdinalIgnoreCase))
                    license.Signature = field.Substring(5).Trim('"');
            }
            return license;
        }

        /// <summary>The line's fields, split at blanks outside double quotes.</summary>
        private static List<string> Split(string line)
        {
            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;
            foreach (char c in line)
            {
                if (c == '"')
                    quoted = !quoted;
                if (!quoted && char.IsWhiteSpace(c))
                {
                    if (field.Length > 0)
                        fields.Add(field.ToString());
                    field.Clear();
                }
                else
                    field.Append(c);
            }
            if (field.Length > 0)
                fields.Add(field.ToString());
            return fields;
        }

        public override string ToString()
        {
            return Feature + " " + Version + " " + ExpirationDate;
        }
    }
}
