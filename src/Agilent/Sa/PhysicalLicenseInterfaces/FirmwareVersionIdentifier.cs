using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace Agilent.SA.PhysicalLicenseInterfaces
{
    /// <summary>
    /// A firmware release level such as "A.19.50": a release letter followed by dot-separated
    /// numbers. Levels order by letter, then number by number.
    /// </summary>
    public class FirmwareVersionIdentifier : IComparable<FirmwareVersionIdentifier>
    {
        private static readonly Regex _format = new Regex(@"^\s*([A-Za-z])((?:\.\d+)+)\s*$");

        private readonly char _release;
        private readonly int[] _numbers;

        /// <param name="version">The level text, e.g. "A.19.50".</param>
        /// <param name="onInvalidVersion">Told when the text is not a firmware level; may be null.</param>
        /// <param name="debugSwitch">Traces that case too when set; may be null.</param>
        public FirmwareVersionIdentifier(string version, Action<string> onInvalidVersion, TraceSwitch debugSwitch)
        {
            Match m = version == null ? Match.Empty : _format.Match(version);
            if (!m.Success)
            {
                string msg = string.Format("'{0}' is not a valid firmware version", version);
                if (onInvalidVersion != null) onInvalidVersion(msg);
                if (debugSwitch != null) Trace.WriteLineIf(debugSwitch.TraceWarning, msg, debugSwitch.DisplayName);
                _release = ' ';
                _numbers = new int[0];
                return;
            }
            _release = char.ToUpperInvariant(m.Groups[1].Value[0]);
            _numbers = m.Groups[2].Value.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
        }

        public static bool IsValid(string version)
        {
            return version != null && _format.IsMatch(version);
        }

        public int CompareTo(FirmwareVersionIdentifier other)
        {
            if (other == null) return 1;
            int result = _release.CompareTo(other._release);
            for (int i = 0; result == 0 && i < Math.Max(_numbers.Length, other._numbers.Length); i++)
            {
                int mine = i < _numbers.Length ? _numbers[i] : 0;
                int theirs = i < other._numbers.Length ? other._numbers[i] : 0;
                result = mine.CompareTo(theirs);
            }
            return result;
        }

        public override string ToString()
        {
            return _numbers.Length == 0 ? string.Empty
                : _release + "." + string.Join(".", _numbers.Select(n => n.ToString("00")));
        }
    }
}
