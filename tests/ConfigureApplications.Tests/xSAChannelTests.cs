using System;
using System.Linq;
using System.Runtime.Remoting.Channels;
using Agilent.Sa.SystemBase;
using Agilent.SA.Utils;
using Xsa.InstConfiguration;
using Xunit;

namespace ConfigureApplications.Tests
{
    public class xSAChannelTests
    {
        public class Echo : MarshalByRefObject
        {
            public string Say(string text) { return text; }
        }

        [Fact]
        public void ServerChannelsOnTheRegistryPortAnswerAClientOverLoopback()
        {
            int port = PortUtil.GetNextAvailablePort(0);
            using (new Shipped.RegistryValues("InstConfig", "InstrumentPort"))
            {
                RegHelper.SetKeyValue(RegistryKeys.InstConfig, "InstrumentPort", port);
                var channel = new xSAChannel();
                try
                {
                    channel.CreateChannel();
                    System.Runtime.Remoting.RemotingServices.Marshal(new Echo(), "Echo");

                    var echo = (Echo)Activator.GetObject(typeof(Echo), "tcp://localhost:" + port + "/Echo");

                    Assert.Equal(port, channel.Port);
                    Assert.Equal("hello", echo.Say("hello"));
                }
                finally
                {
                    foreach (IChannel registered in ChannelServices.RegisteredChannels.Where(c => c.ChannelName.StartsWith("xSA")))
                        ChannelServices.UnregisterChannel(registered);
                }
            }
        }
    }
}
