/*
 * Handler signature for a license's Changed event: its key, what happened, its state now.
 */
using Agilent.SA.LicenseCommonInterfaces;

namespace Agilent.SA.PhysicalLicenseInterfaces
{
    public delegate void PhysicalLicenseChangeEventDelegate(PhysicalLicenseKey key, PhysicalLicenseChangedEventArgs args);
}
