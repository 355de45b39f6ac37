namespace Agilent.SA.LogicalLicenseInterfaces
{
    public interface ILogicalLicenseId
    {
        /// <summary>The logical feature, e.g. the application's name.</summary>
        string Feature { get; }
    }
}
