/*
 * Holds the product family given at construction; the setter is private, so the value cannot be
 * changed from outside this class.
 */
using Keysight.SA.InstConfInterfaces;

namespace Xsa.InstConfiguration
{
    /// <summary>The configuration of one product family.</summary>
    internal class FamilyConfiguration : IxSAFamilyConfiguration
    {
        public FamilyConfiguration(ProductFamilyEnum family)
        {
            ProductFamily = family;
        }

        public ProductFamilyEnum ProductFamily { get; private set; }
    }
}
