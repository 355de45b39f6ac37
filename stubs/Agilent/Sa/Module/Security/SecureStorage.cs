// Stand-in for the module secure-storage library (see README), a device. This machine has no
// modules: the list is empty, so no module license is read and none can be written.
using System.Collections.Generic;

namespace Agilent.Sa.Module.Security
{
    public sealed class SecureStorage
    {
        private static readonly SecureStorage _instance = new SecureStorage();

        private SecureStorage()
        {
            Modules = new List<ISecureStorageModule>().AsReadOnly();
            ErrorList = new List<string>();
        }

        public static SecureStorage Instance
        {
            get { return _instance; }
        }

        public static bool Simulated { get; set; }

        public static string SimulationFilename { get; set; }

        public IList<ISecureStorageModule> Modules { get; private set; }

        public List<string> ErrorList { get; private set; }
    }
}
