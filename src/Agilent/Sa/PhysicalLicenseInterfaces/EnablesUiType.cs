namespace Agilent.SA.PhysicalLicenseInterfaces
{
    /// <summary>Which user interface a physical license enables.</summary>
    public enum EnablesUiType
    {
        NoUserInterface
    }
}
