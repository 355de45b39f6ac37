namespace Agilent.SA.PhysicalLicenseInterfaces
{
    /// <summary>
    /// The state of a physical license. ValidNonFloat, Installed, CheckedIn and CheckedOut are the
    /// licensed (active) states.
    /// </summary>
    public enum PhysicalLicenseState
    {
        /// <summary>Not validated yet</summary>
        Unknown,
        /// <summary>Licensed by a validated license on this instrument</summary>
        ValidNonFloat,
        Invalid,
        Expired,
        /// <summary>Enabled by a license bundle</summary>
        Installed,
        /// <summary>Enabled by a service license that is checked in</summary>
        CheckedIn,
        /// <summary>Enabled by a service license that is checked out</summary>
        CheckedOut,
        /// <summary>A service license that has been removed</summary>
        NotInUse
    }
}
