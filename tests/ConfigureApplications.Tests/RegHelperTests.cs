/*
 * Tests reading and writing registry values through RegHelper. Each test wraps its writes in
 * Shipped.RegistryValues blocks that name the key and values it touches. Where the process
 * configuration matters, the test calls Shipped.Load first, so values are read back from the
 * configuration the test selects.
 */
using Agilent.Sa.SystemBase;
using Keysight.SA.InstConfInterfaces;
using Xsa.InstConfiguration;
using Xunit;

namespace ConfigureApplications.Tests
{
    public class RegHelperTests
    {
        [Fact]
        public void PowerOnModeAndApplicationListRoundTrip()
        {
            Shipped.Load();
            using (new Shipped.RegistryValues("Application.Config.SA", "PowerOnMode", "ApplicationList"))
            {
                RegHelper.PowerOnMode = "IQ";
                RegHelper.ApplicationList = new[] { "IQ,True", "SA,False" };

                Assert.Equal("IQ", RegHelper.PowerOnMode);
                Assert.Equal(new[] { "IQ,True", "SA,False" }, RegHelper.ApplicationList);
            }
        }

        [Fact]
        public void EachProcessConfigurationHasItsOwnPowerOnModeAfterStaticReset()
        {
            Shipped.Load();
            using (new Shipped.RegistryValues("Application.Config.SA", "PowerOnMode"))
            using (new Shipped.RegistryValues("Application.Config.TRX-B", "PowerOnMode"))
            {
                RegHelper.PowerOnMode = "IQ";

                // After the static reset and the switch to TRX-B, PowerOnMode reads TRX-B's own
                // value, so the IQ written under SA does not show.
                RegAndConfigHelper.StaticReset();
                xSAConfiguration.MaintenanceInstance.SetCurrentProcessConfig("TRX-B");
                RegHelper.InitializeDefaultPowerOnMode(ProductFamilyEnum.TRX);

                Assert.True(xSAConfiguration.IsLoaded);
                Assert.Equal("SA", RegHelper.PowerOnMode);
                // Initializing again with an unknown family leaves SA in place.
                RegHelper.InitializeDefaultPowerOnMode(ProductFamilyEnum.Unknown);
                Assert.Equal("SA", RegHelper.PowerOnMode);
            }
            Shipped.Load();
        }

        [Fact]
        public void MissingOrMistypedValuesGiveTheDefault()
        {
            int port;
            // Both a missing value and one that does not parse as an int return false and set the
            // out value to the given default.
            Assert.False(RegHelper.TryGetKeyValue(RegistryKeys.InstConfig, "No such value", out port, 3574));
            Assert.Equal(3574, port);

            using (new Shipped.RegistryValues("InstConfig", "InstrumentPort"))
            {
                RegHelper.SetKeyValue(RegistryKeys.InstConfig, "InstrumentPort", "not a number");
                Assert.False(RegHelper.TryGetKeyValue(RegistryKeys.InstConfig, "InstrumentPort", out port, 3574));
                Assert.Equal(3574, port);
            }
        }
    }
}
