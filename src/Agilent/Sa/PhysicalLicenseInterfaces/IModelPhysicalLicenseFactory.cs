namespace Agilent.SA.PhysicalLicenseInterfaces
{
    /// <summary>The factory of the instrument model's own licenses, which also filters the others.</summary>
    public interface IModelPhysicalLicenseFactory : IPhysicalLicenseFactory
    {
        /// <summary>Whether the feature applies to this model at this firmware version.</summary>
        bool PassesLicenseFilter(string fwVersion, string feature, bool verbose);

        /// <summary>Licenses any one of which confirms the model number.</summary>
        string[] ValidatingLicenses { get; }
    }
}
