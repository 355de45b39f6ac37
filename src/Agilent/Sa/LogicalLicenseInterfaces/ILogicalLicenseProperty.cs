using System;

namespace Agilent.SA.LogicalLicenseInterfaces
{
    /// <summary>A value that a logical license carries, such as a limit.</summary>
    public interface ILogicalLicenseProperty<TVal> where TVal : IComparable
    {
        TVal Value { get; }
    }
}
