using Agilent.SA.SystemInternal;

namespace Xsa.InstConfiguration
{
    /// <summary>
    /// Shared state of the registry and configuration helpers: the reporter that the loaded
    /// configuration handed in, and the reset of the cached values.
    /// </summary>
    public static class RegAndConfigHelper
    {
        /// <summary>Whether a problem is posted to the logs or only traced.</summary>
        public enum PostInstErrorEnum
        {
            Suppress,
            Post
        }

        internal static IRacHelper StatusReporter { get; set; }

        /// <summary>
        /// Clears every registered cache (such as the registry key of the current process
        /// configuration), so that it is read again. The loaded configuration itself stays.
        /// </summary>
        public static void StaticReset()
        {
            StaticResetHandler.Reset(type => !typeof(XsaConfigInstanceBase).IsAssignableFrom(type));
        }

        public static void OnProductNameValueAccessError(string unknownMsg)
        {
            if (StatusReporter != null)
                StatusReporter.OnProductNameValueAccessError(unknownMsg);
        }
    }
}
