namespace Agilent.SA.LogicalLicenses
{
    /// <summary>
    /// Base of the hardware logical licenses that the running instrument watches. Once the
    /// license handler is exiting (SetExiting), their changes are no longer passed on to
    /// subscribers, so the shutdown itself reaches none of them.
    /// </summary>
    public abstract class HwLogicalLicenseWithTermination : LogicalLicenseBase
    {
        private static volatile bool _exiting;

        protected HwLogicalLicenseWithTermination(string feature, string id, string displayFeature, params string[] dependentLicenses)
            : base(feature, id, displayFeature, dependentLicenses)
        {
        }

        public static void SetExiting()
        {
            _exiting = true;
        }

        protected override void OnChanged()
        {
            if (!_exiting)
                base.OnChanged();
        }
    }
}
