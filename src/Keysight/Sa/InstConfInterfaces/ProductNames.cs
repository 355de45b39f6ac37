/*
 * Two case-insensitive tables map model numbers to a family, name, host display and validation
 * flag, and map families to descriptions and attributes. Every public lookup goes through
 * FindModel or GetFamily. These report a miss to the optional delegate and then fall back:
 * Unknown, "" or false for a model, and an empty Family for a family. The family description of a
 * model number chains both lookups: the model's family is then looked up in the second table.
 */
using System;
using System.Collections.Generic;

namespace Keysight.SA.InstConfInterfaces
{
    /// <summary>
    /// What the program knows of each model number: its product family, model name, default host
    /// display and whether the model must be validated; and of each family: its descriptions and
    /// attributes. Lookups ignore case. Unknown values are told to the caller's delegate.
    /// </summary>
    public static class ProductNames
    {
        /// <summary>
        /// Receives the text of a failed lookup; callers may pass null to stay silent.
        /// </summary>
        public delegate void OnUnknownValueDelegate(string message);

        private class Model
        {
            public ProductFamilyEnum Family;
            public string Name;
            public string HostDisplay;
            public bool RequiresValidation;
        }

        private class Family
        {
            public string Description;
            public string ShortDescription;
            public XFamilyMisc Attributes;
        }

        /// <summary>
        /// Keys compare ignoring case, so "n9020b" finds the N9020B entry, and FindModel also
        /// trims, so " N9020B " finds it too.
        /// </summary>
        private static readonly Dictionary<string, Model> _models = new Dictionary<string, Model>(StringComparer.OrdinalIgnoreCase)
        {
            { "N9020B", new Model { Family = ProductFamilyEnum.X_SERIES, Name = "N9020B", HostDisplay = "XA" } },
            { "N9030B", new Model { Family = ProductFamilyEnum.X_SERIES, Name = "N9030B", HostDisplay = "XA" } },
            // Transceiver modules carry their model in the module's secure storage, which validates it.
            { "M9420A", new Model { Family = ProductFamilyEnum.TRX, Name = "M9420A", HostDisplay = "WpfXA", RequiresValidation = true } },
            { "M9421A", new Model { Family = ProductFamilyEnum.TRX, Name = "M9421A", HostDisplay = "WpfXA", RequiresValidation = true } },
        };

        /// <summary>
        /// Only X_SERIES and TRX have entries; any other family, UNDEFINED and Unknown included,
        /// gets GetFamily's empty fallback.
        /// </summary>
        private static readonly Dictionary<ProductFamilyEnum, Family> _families = new Dictionary<ProductFamilyEnum, Family>
        {
            { ProductFamilyEnum.X_SERIES, new Family { Description = "X-Series Signal Analyzer", ShortDescription = "X-Series", Attributes = XFamilyMisc.None } },
            { ProductFamilyEnum.TRX, new Family { Description = "Transceiver", ShortDescription = "TRX", Attributes = XFamilyMisc.None } },
        };

        public static ProductFamilyEnum GetProductFamilyFromModelNumber(string modelNumber, OnUnknownValueDelegate onUnknown)
        {
            Model model = FindModel(modelNumber, onUnknown);
            // Unknown, not UNDEFINED, marks a model number that is missing from the table.
            return model == null ? ProductFamilyEnum.Unknown : model.Family;
        }

        /// <summary>The model name, or "" for an unknown model.</summary>
        public static string GetModelNameFromModelNumber(string modelNumber, OnUnknownValueDelegate onUnknown)
        {
            Model model = FindModel(modelNumber, onUnknown);
            return model == null ? string.Empty : model.Name;
        }

        /// <summary>The host display the model starts with ("XA" is the WinForms one), or "".</summary>
        public static string GetDefaultHostDisplay(string modelNumber)
        {
            // Passes no delegate, so an unknown model is not reported here; the same holds for
            // ModelRequiresValidation.
            Model model = FindModel(modelNumber, null);
            return model == null ? string.Empty : model.HostDisplay;
        }

        public static bool ModelRequiresValidation(string modelNumber)
        {
            Model model = FindModel(modelNumber, null);
            return model != null && model.RequiresValidation;
        }

        public static string GetProductFamilyDescriptionFromModelNumber(string modelNumber, OnUnknownValueDelegate onUnknown)
        {
            Model model = FindModel(modelNumber, onUnknown);
            // A known model whose family has no entry is reported once more, by GetFamily, and
            // yields "".
            return model == null ? string.Empty : GetFamily(model.Family, onUnknown).Description;
        }

        public static string GetProductFamilyShortDescription(ProductFamilyEnum family, OnUnknownValueDelegate onUnknown)
        {
            return GetFamily(family, onUnknown).ShortDescription;
        }

        public static bool ProductFamilyHasAttribute(ProductFamilyEnum family, XFamilyMisc attribute)
        {
            // True only when every bit of attribute is set. With None (0) this is always true,
            // since x & 0 == 0. Every listed family, and the fallback, has Attributes None, so any
            // nonzero attribute gives false.
            return (GetFamily(family, null).Attributes & attribute) == attribute;
        }

        private static Model FindModel(string modelNumber, OnUnknownValueDelegate onUnknown)
        {
            Model model;
            // A null model number skips the table (TryGetValue would throw on a null key) and is
            // reported like an unknown one; the message then shows '' because null concatenates as
            // an empty string.
            if (modelNumber != null && _models.TryGetValue(modelNumber.Trim(), out model))
                return model;
            if (onUnknown != null) onUnknown("Unknown model number '" + modelNumber + "'");
            return null;
        }

        private static Family GetFamily(ProductFamilyEnum family, OnUnknownValueDelegate onUnknown)
        {
            Family found;
            if (_families.TryGetValue(family, out found))
                return found;
            if (onUnknown != null) onUnknown("Unknown product family '" + family + "'");
            // A new object on each miss, with empty strings so callers can read Description
            // without a null check; its Attributes default to None.
            return new Family { Description = string.Empty, ShortDescription = string.Empty };
        }
    }
}
