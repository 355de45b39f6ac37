/*
 * Tests xSAChannel's remoting TCP channels: it reads the port from the InstConfig InstrumentPort
 * registry value, moves to a free port when that one is taken, and gives the physics server its
 * own port. WithInstrumentPort saves and restores that registry value, writes the port for the
 * test, creates the channel and runs the check. It then unregisters every channel named with an
 * xSA or Physics prefix, so the next test can register again. Say publishes an Echo object and
 * calls it through a TCP proxy, which proves that a port is actually listening.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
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

        private static string Say(string host, int port, string uri)
        {
            // The object stays published in the AppDomain under its URI, so each test passes its
            // own URI: Echo, EchoMoved or EchoPhysics.
            System.Runtime.Remoting.RemotingServices.Marshal(new Echo(), uri);
            return ((Echo)Activator.GetObject(typeof(Echo), "tcp://" + host + ":" + port + "/" + uri)).Say("hello");
        }

        private static void WithInstrumentPort(int port, Action<xSAChannel> run)
        {
            using (new Shipped.RegistryValues("InstConfig", "InstrumentPort"))
            {
                RegHelper.SetKeyValue(RegistryKeys.InstConfig, "InstrumentPort", port);
                try
                {
                    var channel = new xSAChannel();
                    channel.CreateChannel();
                    run(channel);
                }
                finally
                {
                    // This cleanup sits in finally, so the channels are unregistered even when an
                    // assertion fails.
                    foreach (IChannel registered in ChannelServices.RegisteredChannels.Where(c => c.ChannelName.StartsWith("xSA") || c.ChannelName.StartsWith("Physics")))
                        ChannelServices.UnregisterChannel(registered);
                }
            }
        }

        [Fact]
        public void ServerChannelsOnTheRegistryPortAnswerAClientOverLoopback()
        {
            int port = PortUtil.GetNextAvailablePort(0);
            WithInstrumentPort(port, channel =>
            {
                Assert.Equal(port, channel.Port);
                Assert.Equal("hello", Say("localhost", port, "Echo"));
            });
        }

        [Fact]
        public void APortTakenOnTheHostAddressGivesAFreePortThatTheChannelReports()
        {
            // The listener is bound to the host's first IPv4 address with port 0, so it gets a
            // port that is already in use; that port is then written as the instrument port.
            IPAddress host = Dns.GetHostAddresses(Dns.GetHostName()).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            var taken = new TcpListener(host, 0);
            taken.Start();
            int port = ((IPEndPoint)taken.LocalEndpoint).Port;
            try
            {
                WithInstrumentPort(port, channel =>
                {
                    // The listener is stopped only after the channel has chosen its port, so the
                    // assertions show that the channel moved; the outer finally stops it again in
                    // case the run never happened.
                    taken.Stop();
                    Assert.NotEqual(port, channel.Port);
                    Assert.Equal("hello", Say("localhost", channel.Port, "EchoMoved"));
                });
            }
            finally
            {
                taken.Stop();
            }
        }

        [Fact]
        public void APhysicsPortBesideTheInstrumentPortGetsItsOwnChannels()
        {
            WithInstrumentPort(PortUtil.GetNextAvailablePort(0), channel =>
            {
                channel.CreatePhysicsServerChannel();
                // The physics server channel reports its own port, different from the instrument
                // port, and answers calls on it.
                Assert.NotEqual(channel.Port, channel.PhysicsPort);
                Assert.Equal("hello", Say("localhost", channel.PhysicsPort, "EchoPhysics"));
            });
        }
    }
}
