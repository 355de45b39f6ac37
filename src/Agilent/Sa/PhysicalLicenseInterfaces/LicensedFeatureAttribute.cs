using System;

namespace Agilent.SA.PhysicalLicenseInterfaces
{
    /// <summary>Names the feature and version that a physical license type stands for.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class LicensedFeatureAttribute : Attribute
    {
        public LicensedFeatureAttribute(string featureValue, string version)
        {
            FeatureValue = featureValue;
            Version = version;
        }

        public string FeatureValue { get; private set; }

        public string Version { get; private set; }
    }
}
