namespace Keysight.SA.InstConfInterfaces
{
    /// <summary>The configuration shared by the process configurations of one product family.</summary>
    public interface IxSAFamilyConfiguration
    {
        ProductFamilyEnum ProductFamily { get; }
    }
}
