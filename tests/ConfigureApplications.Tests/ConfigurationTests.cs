/*
 * Checks the shipped instrument configuration through the xSAConfiguration singleton and its
 * maintenance view, and that a missing file fails the load. xUnit makes a new class instance for
 * each test, so the constructor and Dispose reload the shipped configuration around every test;
 * this undoes the process-configuration switch and the Reset below before another test reads the
 * shared singleton.
 */
using System;
using System.IO;
using Agilent.Sa.SystemBase;
using Keysight.SA.InstConfInterfaces;
using Xsa.InstConfiguration;
using Xunit;

namespace ConfigureApplications.Tests
{
    public class ConfigurationTests : IDisposable
    {
        public ConfigurationTests()
        {
            Shipped.Load();
        }

        public void Dispose()
        {
            Shipped.Load();
        }

        [Fact]
        public void ShippedConfigurationNamesTheInstrumentAndItsProcessConfigurations()
        {
            var config = xSAConfiguration.Instance;
            var maintenance = xSAConfiguration.MaintenanceInstance;

            Assert.Equal("N9030B", config.ModelNumber);
            Assert.Equal("SA", config.CurrentProcessConfigName);
            Assert.Equal(ProductFamilyEnum.X_SERIES, config.CurrentFamilyConfig.ProductFamily);
            // Secure storage counts as uninitialized for the instrument but initialized for the
            // controller.
            Assert.False(config.IsSecureStorageInitialized);
            Assert.True(config.IsControllerSecureStorageInitialized);
            Assert.Equal("60", config.Settings.AppSettings["ServiceWatch.NumerOfTimes"]);
            // An unknown setting or section gives null rather than an exception.
            Assert.Null(config.Settings.AppSettings["No.Such.Setting"]);
            Assert.Null(config.Settings.GetSection("No.Such.Section"));
            Assert.True(maintenance.FamilyConfigs.ContainsKey(ProductFamilyEnum.TRX));
            // Only the enabled process configurations are named, in this order.
            Assert.Equal(new[] { "SA", "TRX-B" }, config.GetEnabledConfigurationNames());
            Assert.Null(config.GetConfiguration("No such"));
            // An unknown name is treated differently by the two calls: GetConfiguration returns
            // null, SetCurrentProcessConfig throws ArgumentException.
            Assert.Throws<ArgumentException>(() => maintenance.SetCurrentProcessConfig("No such"));

            // Switching through the maintenance view changes what Instance reports, so both views
            // share one current configuration.
            maintenance.SetCurrentProcessConfig("TRX-B");
            Assert.Equal(ProductFamilyEnum.TRX, config.CurrentFamilyConfig.ProductFamily);
            Assert.Equal("M9420A", config.CurrentProcessConfig.HostIdModel);
        }

        [Fact]
        public void AMissingConfigurationFileFailsTheLoad()
        {
            xSAConfiguration.Reset();

            // ThrowsAny also accepts subclasses such as FileNotFoundException; after the failure
            // the singleton is expected to remain unloaded.
            Assert.ThrowsAny<IOException>(() => xSAConfiguration.CreateInstance(null, Path.Combine(Path.GetTempPath(), "missing.config")));
            Assert.False(xSAConfiguration.IsLoaded);
        }
    }
}
