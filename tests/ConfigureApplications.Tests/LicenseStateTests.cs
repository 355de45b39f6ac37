/*
 * Tests how a logical license derives its state from the physical licenses it depends on. A mocked
 * handler, registered as the ILicenseHandler service, reports a feature as installed when its name
 * is in a set the test fills. It also chains every change callback a license subscribes with onto
 * one delegate, so a test edits the set and then fires that delegate to make licenses check again.
 * The last test validates a physical license directly against the same mock.
 */
using System.Collections.Generic;
using Agilent.SA.InstInterfaces;
using Agilent.SA.LicenseCommonInterfaces;
using Agilent.SA.LicenseHandlerInterfaces;
using Agilent.SA.LogicalLicenses;
using Agilent.SA.PhysicalLicenseInterfaces;
using Agilent.SA.PhysicalLicenses;
using Moq;
using Xunit;

namespace ConfigureApplications.Tests
{
    public class LicenseStateTests
    {
        /// <summary>
        /// Smallest concrete logical license; each dependency is given as text, either a bare
        /// feature or "feature:version".
        /// </summary>
        private class TestLogicalLicense : LogicalLicenseBase
        {
            public TestLogicalLicense(params string[] dependentLicenses) : base("MODE", "MODE-ID", "Mode", dependentLicenses) { }
        }

        private readonly Mock<ILicenseHandler> _handler = new Mock<ILicenseHandler>();
        private readonly HashSet<string> _installed = new HashSet<string>();
        /// <summary>
        /// Starts as an empty delegate so firing it before any subscription does nothing;
        /// subscribed callbacks are added onto it.
        /// </summary>
        private PhysicalLicenseChangeEventDelegate _physicalChanged = delegate { };

        public LicenseStateTests()
        {
            // Installation is judged by feature name alone, so any version of a feature in the set
            // counts as installed.
            _handler.Setup(h => h.IsLicenseInstalled(It.IsAny<PhysicalLicenseKey>())).Returns((PhysicalLicenseKey k) => _installed.Contains(k.Feature));
            _handler.Setup(h => h.IsLicenseInstalled(It.IsAny<IPhysicalLicense>())).Returns((IPhysicalLicense l) => _installed.Contains(l.Feature));
            _handler.Setup(h => h.SubscribeToPhysicalLicense(It.IsAny<PhysicalLicenseKey>(), It.IsAny<PhysicalLicenseChangeEventDelegate>()))
                    .Callback((PhysicalLicenseKey k, PhysicalLicenseChangeEventDelegate d) => _physicalChanged += d);
            // xUnit builds a new instance for every test, so each test gets a fresh mock and an
            // empty installed set.
            InstrumentServiceProvider.AddService<ILicenseHandler>(_handler.Object);
        }

        private void PhysicalLicensesChange()
        {
            // The key passed is fixed; the assertions that follow only need every subscriber to
            // evaluate its dependencies again.
            _physicalChanged(new PhysicalLicenseKey("OPT-A", "1.000"), null);
        }

        [Fact]
        public void LogicalLicenseIsValidWhileEveryPhysicalLicenseItDependsOnIsLicensed()
        {
            var license = new TestLogicalLicense("OPT-A", "OPT-B:2.000");
            int changes = 0;
            license.Changed += (s, e) => changes++;
            license.Initialize();
            Assert.False(license.State);

            _installed.Add("OPT-A");
            PhysicalLicensesChange();
            Assert.False(license.State);

            _installed.Add("OPT-B");
            PhysicalLicensesChange();
            Assert.True(license.State);

            _installed.Remove("OPT-A");
            PhysicalLicensesChange();
            Assert.False(license.State);
            // Changed fired twice, once on turning valid and once on turning invalid; the step
            // where only OPT-A arrived left the state unchanged.
            Assert.Equal(2, changes);
        }

        [Fact]
        public void LogicalLicenseThatDependsOnNoneIsValid()
        {
            var license = new TestLogicalLicense();
            license.Initialize();

            Assert.True(license.State);
            // With no dependencies, no feature enables it.
            Assert.False(license.FeatureEnablesLicense("OPT-A"));
        }

        [Fact]
        public void PhysicalLicenseTheHandlerHoldsCountsByItsState()
        {
            _installed.Add("OPT-A");
            var held = new Mock<IPhysicalLicenseInfo>();
            held.Setup(p => p.State).Returns(PhysicalLicenseState.Invalid);
            // When the handler returns info for the key, that info's State decides validity even
            // though the feature is in the installed set; Invalid keeps the logical license false.
            _handler.Setup(h => h.GetPhysicalLicenseInfo(It.Is<PhysicalLicenseKey>(k => k.Feature == "OPT-A"))).Returns(held.Object);
            var license = new TestLogicalLicense("OPT-A");
            license.Initialize();
            Assert.False(license.State);

            held.Setup(p => p.State).Returns(PhysicalLicenseState.CheckedOut);
            PhysicalLicensesChange();
            Assert.True(license.State);
            // Feature matching here ignores case and accepts a version after a comma.
            Assert.True(license.FeatureEnablesLicense("opt-a,1.000"));
        }

        [Fact]
        public void PhysicalLicenseValidatesThroughTheHandler()
        {
            var definition = new PhysicalLicenseCreationInfo("OPT-A", "*", "", EnablesUiType.NoUserInterface, PhysicalLicenseOS.All, null);
            var physical = new PhysicalLicenseBaseEx(null, definition, "1.000");

            physical.Validate();
            Assert.Equal(PhysicalLicenseState.Invalid, physical.State);

            _installed.Add("OPT-A");
            physical.Validate();
            Assert.Equal(PhysicalLicenseState.ValidNonFloat, physical.State);
            Assert.True(physical.IsValid());

            _installed.Clear();
            // An Expired state survives Validate even with the feature uninstalled, unlike the
            // Invalid result at the start.
            physical.State = PhysicalLicenseState.Expired;
            physical.Validate();
            Assert.Equal(PhysicalLicenseState.Expired, physical.State);
        }
    }
}
