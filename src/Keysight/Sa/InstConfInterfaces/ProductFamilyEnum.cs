namespace Keysight.SA.InstConfInterfaces
{
    /// <summary>Product family of an instrument or module model.</summary>
    public enum ProductFamilyEnum
    {
        UNDEFINED,
        Unknown,
        X_SERIES,
        PXA_ANALYZER,
        MXG,
        PULSED_ANALYSIS,
        TRX,
        ModularSA,
        OneBoxTesterC,
        SandBoxC
    }
}
