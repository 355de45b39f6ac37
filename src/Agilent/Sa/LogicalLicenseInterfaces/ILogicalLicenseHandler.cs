/*
 * Declares lookup of logical licenses by feature name: validity with or without a version, change
 * subscription, listing, info and a typed property. ILicenseHandler extends it, so the license
 * handler answers these too.
 */
using System;

namespace Agilent.SA.LogicalLicenseInterfaces
{
    /// <summary>Answers for the logical licenses by their feature.</summary>
    public interface ILogicalLicenseHandler
    {
        bool IsValid(string feature);
        bool IsValid(string feature, string version);
        void Subscribe(string feature, EventHandler handler);
        void UnSubscribe(string feature, EventHandler handler);
        string[] GetLicenseList();
        ILogicalLicenseInfo GetLicenseInfo(string feature);
        bool TryGetLicenseProperty<TVal>(string feature, out ILogicalLicenseProperty<TVal> property) where TVal : IComparable;
    }
}
