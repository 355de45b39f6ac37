// Stand-in for the module secure-storage library (see README): the flags that an initialized
// module reports.
namespace Agilent.Sa.Module.Security
{
    public static class SAModuleInitialized
    {
        public const SecureStorageField AuthenticatedOK = SecureStorageField.AuthenticatedOK;
        public const SecureStorageField DatabaseOK = SecureStorageField.DatabaseOK;
    }
}
