using System;
using System.Collections;
using Agilent.Sa.SystemBase;
using Agilent.SA.InstInterfaces;
using Moq;
using Xsa.InstConfiguration;

namespace ConfigureApplications.Tests
{
    /// <summary>
    /// The license handler and the application finder over the stand-in applications beside the
    /// tests, with the licensed catalog registered as the application container, as the program
    /// builds them at start. Dispose restores the registry values the program writes.
    /// </summary>
    internal sealed class RunningApplications : IDisposable
    {
        private readonly Shipped.RegistryValues[] _saved =
        {
            new Shipped.RegistryValues("Application.Config.SA", "PowerOnMode", "ApplicationList"),
            new Shipped.RegistryValues("Application.Config.TRX-B", "PowerOnMode", "ApplicationList"),
            new Shipped.RegistryValues("CalenderData", "PreloadVMOverflow"),
        };
        private readonly RunningHandler _handler;

        public RunningApplications(string powerOnMode = null, params string[] applicationList)
        {
            _handler = new RunningHandler();
            RegHelper.PowerOnMode = powerOnMode ?? "SA";
            RegHelper.ApplicationList = applicationList;
            Finder = new ApplicationFinder();
            Finder.Initialize(AppDomain.CurrentDomain.BaseDirectory);
            InstrumentServiceProvider.AddService(Mock.Of<IApplicationContainer>(c => c.Catalog == Finder.LicensedApplications));
        }

        public ApplicationFinder Finder { get; private set; }

        public Hashtable Catalog { get { return Finder.LicensedApplications; } }

        public void Dispose()
        {
            InstrumentServiceProvider.AddService<IApplicationContainer>(null);
            InstrumentServiceProvider.AddService<IApplicationFinder>(null);
            InstrumentServiceProvider.AddService<IPresentation>(null);
            _handler.Dispose();
            for (int i = _saved.Length - 1; i >= 0; i--)
                _saved[i].Dispose();
        }
    }
}
