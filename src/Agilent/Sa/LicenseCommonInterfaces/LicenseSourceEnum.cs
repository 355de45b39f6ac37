namespace Agilent.SA.LicenseCommonInterfaces
{
    /// <summary>Where a license comes from; the handler asks the sources in this order.</summary>
    public enum LicenseSourceEnum
    {
        /// <summary>Installed license files</summary>
        ALP,
        /// <summary>Module secure storage</summary>
        Module,
        /// <summary>Enabled by a license bundle</summary>
        Bundle,
        /// <summary>Enabled by a service password</summary>
        Service,
        /// <summary>Hardware options reported by the instrument</summary>
        Physics
    }
}
