// Stand-in for the transceiver-module secure-storage library (see README), a device. This machine
// has no transceiver modules, simulated or not.
using System.Collections.Generic;

namespace Agilent.ModularInstruments.TRxModule.Security.SecureStorage
{
    public static class ModuleUtility
    {
        public static bool Simulated { get; set; }

        public static List<string> SimulateModelNumbers { get; set; }

        public static List<Transceiver> GetSupportedModelList()
        {
            return new List<Transceiver>();
        }
    }
}
