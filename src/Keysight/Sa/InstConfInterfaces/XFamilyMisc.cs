using System;

namespace Keysight.SA.InstConfInterfaces
{
    /// <summary>Attributes a product family may have.</summary>
    [Flags]
    public enum XFamilyMisc
    {
        None = 0,
        RemoteApplicationWorkstation = 1
    }
}
