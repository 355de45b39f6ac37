namespace Agilent.SA.PhysicalLicenseInterfaces
{
    /// <summary>What happened to a physical license.</summary>
    public enum PhysicalLicenseEventType
    {
        Added,
        Removed,
        Invalidated,
        Expired,
        Updated,
        ServiceEnabledLicense
    }
}
