// Stand-in for the module secure-storage library (see README): one module's secure storage.
namespace Agilent.Sa.Module.Security
{
    public interface ISecureStorageModule
    {
        int BusNumber { get; }
        int DeviceNumber { get; }
        byte[] Licensing { get; }
        string ManufacturingId { get; }
        string ModelNumber { get; }
        string SerialNumber { get; }
        string ConfigName { get; }
        uint ChallengeCode { get; }
        SecureStorageField Initialized { get; }

        void Erase(uint authCode);
        bool SetHardwareStatistics(byte[] value, uint authCode);
        bool SetInformation(string serialNumber, string modelNumber, string manufacturingId, uint authCode);
        bool SetLicensing(byte[] value, uint authCode);
    }
}
