// Stand-in for the module secure-storage library (see README): the state flags a module reports.
using System;

namespace Agilent.Sa.Module.Security
{
    [Flags]
    public enum SecureStorageField
    {
        Bad = 0,
        AuthenticatedOK = 1,
        DatabaseOK = 2
    }
}
