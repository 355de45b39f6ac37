// Stand-in for the transceiver-module secure-storage library (see README), a device. This machine
// has no transceiver modules, so none is ever listed; every write is refused.
using System.Collections.Generic;

namespace Agilent.ModularInstruments.TRxModule.Security.SecureStorage
{
    public class Transceiver
    {
        private Transceiver()
        {
        }

        public short BusNum { get; private set; }
        public short DeviceNum { get; private set; }
        public short ChassisNum { get; private set; }
        public int Slot { get; private set; }
        public byte[] OptionsInBytes { get; private set; }
        public string PXIAddress { get; private set; }
        public string ModelNumber { get; private set; }
        public string SerialNumber { get; private set; }
        public string ConfigName { get; private set; }
        public uint ChallengeCode { get; private set; }

        public bool ClearAllOptions()
        {
            return false;
        }

        public bool WriteOptions(List<string> options, uint authCode)
        {
            return false;
        }

        public bool SetLEDStatus(int status)
        {
            return false;
        }
    }
}
