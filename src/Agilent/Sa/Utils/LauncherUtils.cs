namespace Agilent.SA.Utils
{
    /// <summary>Facts about the host the program is launched on.</summary>
    public static class LauncherUtils
    {
        /// <summary>
        /// True when the instrument's configuration sets "SassiFp" to true: the instrument has a
        /// SASSI front panel, whose host display is the WPF one.
        /// </summary>
        public static bool IsSassiFp()
        {
            bool sassiFp;
            return bool.TryParse(XsaConfigUtil.AppSettings["SassiFp"], out sassiFp) && sassiFp;
        }
    }
}
