using System;
using System.Collections.Generic;
using Agilent.SA.InstInterfaces;
using Agilent.SA.LicenseCommonInterfaces;

namespace Agilent.SA.LogicalLicenseInterfaces
{
    /// <summary>
    /// A logical license: valid through its own rule over the physical licenses it depends on.
    /// The handler creates it by its parameterless constructor.
    /// </summary>
    public interface ILogicalLicense : ILogicalLicenseInfo
    {
        bool State { get; }
        string VersionText { get; }
        string PublicKeyToken { get; set; }
        SortedSet<PhysicalLicenseKey> DependentLicenses { get; }
        event EventHandler Changed;
        void Initialize();
        bool EnablesForUI(UiType uiType);
    }
}
