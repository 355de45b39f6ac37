/*
 * Tests the static lookups from a model number to its product family, model name and display text.
 * Each lookup that can meet an unknown value takes a callback, here a list's Add, which collects
 * one message per unknown value; known values must leave the list empty.
 */
using System.Collections.Generic;
using Keysight.SA.InstConfInterfaces;
using Xunit;

namespace ConfigureApplications.Tests
{
    public class ProductNamesTests
    {
        [Fact]
        public void KnownModelsAreFoundWhateverTheirCase()
        {
            var unknown = new List<string>();

            Assert.Equal(ProductFamilyEnum.TRX, ProductNames.GetProductFamilyFromModelNumber("m9420a", unknown.Add));
            Assert.Equal("M9420A", ProductNames.GetModelNameFromModelNumber("m9420a", unknown.Add));
            Assert.Equal("X-Series Signal Analyzer", ProductNames.GetProductFamilyDescriptionFromModelNumber("N9030B", unknown.Add));
            Assert.Equal("XA", ProductNames.GetDefaultHostDisplay("n9030b"));
            Assert.True(ProductNames.ModelRequiresValidation("M9420A"));
            Assert.False(ProductNames.ModelRequiresValidation("N9030B"));
            Assert.False(ProductNames.ProductFamilyHasAttribute(ProductFamilyEnum.X_SERIES, XFamilyMisc.RemoteApplicationWorkstation));
            Assert.Empty(unknown);
        }

        [Fact]
        public void UnknownValuesAreReportedAndGiveNeutralAnswers()
        {
            var unknown = new List<string>();

            Assert.Equal(ProductFamilyEnum.Unknown, ProductNames.GetProductFamilyFromModelNumber("Z0000A", unknown.Add));
            Assert.Equal("", ProductNames.GetModelNameFromModelNumber("Z0000A", unknown.Add));
            Assert.Equal("", ProductNames.GetProductFamilyShortDescription(ProductFamilyEnum.MXG, unknown.Add));
            // A null model gives an empty display text and reports nothing, since this lookup
            // takes no callback.
            Assert.Equal("", ProductNames.GetDefaultHostDisplay(null));
            Assert.False(ProductNames.ModelRequiresValidation("Z0000A"));

            // The three lookups given the callback each report once: the unknown model twice and
            // the MXG family once; ModelRequiresValidation reports nothing.
            Assert.Equal(3, unknown.Count);
            Assert.Contains("Z0000A", unknown[0]);
        }
    }
}
