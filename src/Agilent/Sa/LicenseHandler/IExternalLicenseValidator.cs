namespace Agilent.SA.LicenseHandler
{
    /// <summary>
    /// Answers for the licenses that a module license manager needs from outside the module: the
    /// upgrade licenses it may apply, and deletes them once applied.
    /// </summary>
    internal interface IExternalLicenseValidator
    {
        bool IsFeatureLicensed(string feature);
        void DeleteFeature(string feature);
    }
}
