/*
 * Loads a message catalog assembly placed beside the test binaries under the name BaseInstrument,
 * then expects a known key to give text, an unknown key to give null, and a manager name that was
 * never created to give null as well.
 */
using System;
using System.IO;
using Agilent.SA.Utils;
using Xunit;

namespace ConfigureApplications.Tests
{
    public class MessageCatalogTests
    {
        [Fact]
        public void CatalogBesideTheProgramGivesTheWindowTextsByName()
        {
            var factory = new SAResourceManagerFactory();
            factory.CreateResourceManager("BaseInstrument",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Agilent.SA.BaseInst.ResourceCatalog.dll"));

            Assert.Contains("power-on", factory.GetResourceManager("BaseInstrument").GetMessage("SystemApp.ConfigApp_Msg4"));
            Assert.Null(factory.GetResourceManager("BaseInstrument").GetMessage("SystemApp.NoSuchText"));
            Assert.Null(factory.GetResourceManager("common"));
        }
    }
}
