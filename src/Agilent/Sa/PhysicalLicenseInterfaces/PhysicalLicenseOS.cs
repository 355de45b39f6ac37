namespace Agilent.SA.PhysicalLicenseInterfaces
{
    /// <summary>The operating systems a physical license applies to.</summary>
    public enum PhysicalLicenseOS
    {
        All
    }
}
