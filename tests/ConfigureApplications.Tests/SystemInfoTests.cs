/*
 * Checks that SystemInfo's getters combine values from the shipped configuration with values from
 * the System registry key, including the fallbacks used for bad or empty registry values. The
 * System values are saved before each test and restored by Dispose, and the static helper's cached
 * state is cleared so that one test's reads cannot carry into the next.
 */
using System;
using Agilent.SA.SystemApplication;
using Keysight.SA.InstConfInterfaces;
using Xsa.InstConfiguration;
using Xunit;

namespace ConfigureApplications.Tests
{
    public class SystemInfoTests : IDisposable
    {
        private readonly Shipped.RegistryValues _system = new Shipped.RegistryValues("System", Shipped.SystemValues);

        public SystemInfoTests()
        {
            // xUnit builds a new instance for every test, so each test begins from a freshly
            // loaded shipped configuration.
            Shipped.Load();
        }

        public void Dispose()
        {
            _system.Dispose();
            // The reset runs after the registry has been restored so that values cached during
            // this test are dropped.
            RegAndConfigHelper.StaticReset();
        }

        [Fact]
        public void GettersComeFromTheConfigurationAndTheSystemKey()
        {
            // These registry values are written before any getter runs, so the first read picks
            // them up.
            RegHelper.SetKeyValue(RegistryKeys.System, "FirmwareVersion", "A.25.10");
            RegHelper.SetKeyValue(RegistryKeys.System, "ManufacturingModel", "MFG.01");

            Assert.Equal("N9030B", SystemInfo.ModelNumber);
            Assert.Equal("N9030B", SystemInfo.ModelName);
            Assert.Equal("SN00000001", SystemInfo.SerialNumber);
            Assert.Equal("SN00000001", SystemInfo.ScpiSerialNumber);
            Assert.Equal(ProductFamilyEnum.X_SERIES, SystemInfo.ProductFamily);
            Assert.Equal("A.25.10", SystemInfo.FirmwareLevel);
            Assert.Equal("MFG.01", SystemInfo.MfgModel);
            Assert.Equal("X-Series Signal Analyzer", SystemInfo.ModelDescription);

            // The first read writes the product name that the next start reads.
            RegAndConfigHelper.StaticReset();
            Assert.Equal("N9030B SERIES", SystemInfo.ProductName);
            // With a valid firmware level and a non-empty manufacturing model, this test expects
            // RegistryChanged to stay false.
            Assert.False(SystemInfo.RegistryChanged);
        }

        [Fact]
        public void AnInvalidFirmwareLevelFallsBackToTheMinimumAndAnEmptyMfgModelIsSeeded()
        {
            RegHelper.SetKeyValue(RegistryKeys.System, "FirmwareVersion", "not a level");
            RegHelper.SetKeyValue(RegistryKeys.System, "ManufacturingModel", "");

            // "not a level" is expected to give back the minimum level A.19.50, and the empty
            // model is expected to be replaced by EXA.RF.01. Together these substitutions are what
            // set RegistryChanged to true.
            Assert.Equal("A.19.50", SystemInfo.FirmwareLevel);
            Assert.Equal("EXA.RF.01", SystemInfo.MfgModel);
            Assert.True(SystemInfo.RegistryChanged);
        }
    }
}
