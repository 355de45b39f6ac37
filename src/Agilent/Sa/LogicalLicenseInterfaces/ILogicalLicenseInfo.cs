namespace Agilent.SA.LogicalLicenseInterfaces
{
    /// <summary>What the handler tells about a logical license.</summary>
    public interface ILogicalLicenseInfo : ILogicalLicenseId
    {
        string Id { get; }
        /// <summary>The name to show; ';' separates its lines.</summary>
        string DisplayFeature { get; }
        /// <summary>A value the license carries (an ILogicalLicenseProperty), or null.</summary>
        object Property { get; }
    }
}
