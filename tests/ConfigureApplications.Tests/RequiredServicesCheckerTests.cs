/*
 * Checks that the required-services checker returns with the shipped configuration, and that it
 * shows a dialog and throws once a configuration variant marks secure storage as initialized. Each
 * test reloads the configuration it needs. Dispose reloads the shipped configuration and restores
 * the System registry values, which the checker writes through SystemInfo.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Agilent.Sa.SystemBase;
using Xunit;

namespace ConfigureApplications.Tests
{
    public class RequiredServicesCheckerTests : IDisposable
    {
        // The checker asks SystemInfo, which writes the System key.
        private readonly Shipped.RegistryValues _system = new Shipped.RegistryValues("System", Shipped.SystemValues);

        public void Dispose()
        {
            // Reloading here keeps the variant written by the failing-service test from reaching
            // later tests.
            Shipped.Load();
            _system.Dispose();
        }

        [Fact]
        public void TheShippedServicesAreReadyWhileSecureStorageIsNotInitialized()
        {
            Shipped.Load();

            RequiredServicesChecker.WaitUntilReady();
        }

        [Fact]
        public void AServiceThatDoesNotRunGivesPowerUpFailure()
        {
            Shipped.Load(Shipped.Variant("isSecureStorageInitialized=\"false\"", "isSecureStorageInitialized=\"true\"",
                                         "value=\"60\"", "value=\"2\"", "value=\"1000\"", "value=\"10\""));
            string caption = null;
            // A Windows Forms timer ticks through the message loop that runs while the checker's
            // dialog is open, so it can read the dialog's caption and close it; otherwise
            // WaitUntilReady would stay blocked on the dialog.
            var closer = new Timer { Interval = 100 };
            closer.Tick += (s, e) =>
            {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault();
                // When no form is open yet, the timer simply tries again on its next tick 100 ms
                // later.
                if (box == null) return;
                caption = box.Text;
                box.Close();
            };
            closer.Start();

            var e1 = Assert.Throws<RequiredServicesMissingException>(() => RequiredServicesChecker.WaitUntilReady());

            closer.Dispose();
            Assert.Equal("\"Agilent License Service\" is(are) not running!!", e1.Message);
            Assert.Equal("Check Services", caption);
        }
    }
}
