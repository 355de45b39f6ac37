// Stand-in for the instrument's secure-storage device, which SystemInfo asks for the
// manufacturing model. This machine has no such device: it holds no valid manufacturing model.
using System;

namespace Keysight.SA.Ccl.Pal
{
    public static class SecureStorage
    {
        public static bool IsManufacturingModelNumberValid
        {
            get { return false; }
        }

        public static string ManufacturingModelNumber
        {
            get { throw new InvalidOperationException("There is no secure storage device on this machine"); }
        }
    }
}
