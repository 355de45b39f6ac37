/*
 * Builds a physical license from its definition for one installed version. The key is made from
 * the definition's feature and the installed version, or from the definition's version when none
 * is given. Bundle facts, merging and the summary all defer to the held definition.
 * BundledHwLicenses narrows the bundle to the entries that match the model number held statically
 * by the factory base.
 */
using System.Linq;
using Agilent.SA.LicenseCommonInterfaces;
using Agilent.SA.LicenseHandlerInterfaces;
using Agilent.SA.PhysicalLicenseInterfaces;

namespace Agilent.SA.PhysicalLicenses
{
    /// <summary>A physical license made from its definition, for one installed version.</summary>
    public class PhysicalLicenseBaseEx : PhysicalLicenseBase
    {
        /// <param name="installedVersion">The version installed; when empty, the definition's.</param>
        public PhysicalLicenseBaseEx(ILicenseHandler handler, IPhysicalLicenseCreationInfo createInfo, string installedVersion)
            : base(handler, new PhysicalLicenseKey(createInfo.Feature,
                                                   string.IsNullOrEmpty(installedVersion) ? createInfo.Version : installedVersion))
        {
            // Every override below reads CreateInfo; a null createInfo already throws in the base
            // constructor call above.
            CreateInfo = createInfo;
        }

        public IPhysicalLicenseCreationInfo CreateInfo { get; private set; }

        public override bool IsLicenseBundle { get { return CreateInfo.IsLicenseBundle; } }

        public override PhysicalLicenseBundleEntryInfo[] BundledLicenses { get { return CreateInfo.BundledLicenses; } }

        /// <summary>The bundled options of this instrument model ("MODEL-OPTION").</summary>
        public override PhysicalLicenseBundleEntryInfo[] BundledHwLicenses
        {
            get
            {
                PhysicalLicenseBundleEntryInfo[] entries = BundledLicenses;
                string model = PhysicalLicenseFactoryBase.ModelNumber;
                // Returns null rather than an empty array when there is no bundle or ModelNumber
                // is unset.
                if (entries == null || string.IsNullOrEmpty(model))
                    return null;
                // Keeps the entries whose feature's BaseId, as LicenseTemplateData parses it,
                // equals the model; the result may be an empty array.
                return entries.Where(e => new LicenseTemplateData(e.Feature).BaseId == model).ToArray();
            }
        }

        public override bool MergeDefinition(IPhysicalLicense other)
        {
            // Only another PhysicalLicenseBaseEx can be merged; a null or any other license
            // returns false with nothing changed.
            PhysicalLicenseBaseEx otherEx = other as PhysicalLicenseBaseEx;
            return otherEx != null && CreateInfo.MergeDefinition(otherEx.CreateInfo);
        }

        public override string StateSummary
        {
            // Appends the definition's description, in quotes, to the base summary.
            get { return base.StateSummary + ", '" + CreateInfo.Description + "'"; }
        }
    }
}
