using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Agilent.Sa.SystemBase;
using Agilent.SA.InstInterfaces;
using Agilent.SA.LicenseHandlerInterfaces;
using Keysight.Ccl.Licensing.Api.Full;
using Moq;
using Xunit;

namespace ConfigureApplications.Tests
{
    /// <summary>
    /// The license handler as the program starts it, through its factory and registered as the
    /// ILicenseHandler service, over a license store in a temp folder. When the instrument's window
    /// and command server are up, the handler takes the store's events at once. Dispose ends the
    /// handler and restores the registry values and folders it wrote.
    /// </summary>
    internal sealed class RunningHandler : IDisposable
    {
        private readonly Shipped.RegistryValues _system = new Shipped.RegistryValues("System", Shipped.SystemValues);
        private readonly Shipped.RegistryValues _service = new Shipped.RegistryValues("SystemConfigAppSettings", "Service");

        public RunningHandler(bool instrumentUp = true, string storeFolder = null, params string[] storedLicenses)
        {
            Shipped.Load();
            StoreFolder = storeFolder ?? Path.Combine(Path.GetTempPath(), "LicenseStore." + Guid.NewGuid().ToString("N"));
            AgilentLicenseProvider.LicensePath = StoreFolder;
            for (int i = 0; i < storedLicenses.Length; i++)
            {
                Directory.CreateDirectory(StoreFolder);
                File.WriteAllText(Path.Combine(StoreFolder, i + ".lic"), storedLicenses[i]);
            }
            if (instrumentUp)
            {
                InstrumentServiceProvider.AddService(Mock.Of<IContainerForm>());
                InstrumentServiceProvider.AddService(Mock.Of<IScpiServer>(s => s.ApplicationsReady == new ManualResetEvent(true)));
            }
            Handler = (Agilent.SA.LicenseHandler.LicenseHandler)new Agilent.SA.LicenseHandlerFactory.LicenseHandlerFactory().GetInstance();
            InstrumentServiceProvider.AddService<ILicenseHandler>(Handler);
        }

        public string StoreFolder { get; private set; }

        public Agilent.SA.LicenseHandler.LicenseHandler Handler { get; private set; }

        /// <summary>Loads the stand-in applications' license plug-in, as the application finder does.</summary>
        public void LoadAppLicenses()
        {
            string folder = xSAConfiguration.Instance.GetConfigFileFolder();
            Handler.LoadPhysicalLicenses("PULSE", "AppLogicalLicense", new StringCollection { "AppLogicalLicense.OptionLicenseFactory" }, folder);
            Handler.LoadLogicalLicense(Path.Combine(folder, "Licenses"), "AppLogicalLicense.dll");
            Handler.SetPhysicalLicenses(true);
        }

        /// <summary>Waits until the condition holds, as the handler's sources and events work on other threads.</summary>
        public static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "timed out");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            Handler.Dispose();
            InstrumentServiceProvider.AddService<ILicenseHandler>(null);
            InstrumentServiceProvider.AddService<IContainerForm>(null);
            InstrumentServiceProvider.AddService<IScpiServer>(null);
            AgilentLicenseProvider.LicensePath = null;
            if (Directory.Exists(StoreFolder))
                Directory.Delete(StoreFolder, true);
            _service.Dispose();
            _system.Dispose();
        }
    }
}
