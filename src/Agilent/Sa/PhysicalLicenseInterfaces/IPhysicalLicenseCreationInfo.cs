namespace Agilent.SA.PhysicalLicenseInterfaces
{
    /// <summary>The definition a physical license is created from; Version "*" stands for every installed version.</summary>
    public interface IPhysicalLicenseCreationInfo : IPhysicalLicBaseInfo
    {
        string Version { get; }
        string Description { get; }
        bool IsLicenseBundle { get; }
        PhysicalLicenseBundleEntryInfo[] BundledLicenses { get; }
        /// <summary>Takes over definition data that only the other definition has.</summary>
        bool MergeDefinition(IPhysicalLicenseCreationInfo other);
    }
}
