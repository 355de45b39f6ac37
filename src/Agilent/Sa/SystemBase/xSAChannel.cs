using System;
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Text;
using System.Threading;
using Agilent.SA.BaseInterfaces;
using Agilent.SA.InstInterfaces;
using Agilent.SA.SystemInternal;
using Agilent.SA.Utils;
using Xsa.InstConfiguration;

namespace Agilent.Sa.SystemBase
{
	///<summary>
	/// Communication channel to setup between the GUI and Firmware.
	///</summary>
 	public class xSAChannel: ISaChannelInfo
 	{
        /// <summary>
        /// These are static, so every instance shares them, and any port change made by one
        /// instance applies to all. While both ports are equal, Physics is served through the
        /// instrument channels.
        /// </summary>
        private static int _instrumentPort = 3574;
        private static int _physicsPort = 3574;
        /// <summary>
        /// Holds a "bindTo:port" key for each server channel this process has registered, so the
        /// same address and port is never registered twice.
        /// </summary>
        private static StringDictionary _registeredChannels = new StringDictionary();

        private bool _instrumentServerPortNeeded = true;
        private bool _physicsServerPortNeeded = true;

	 
        public xSAChannel ()
		{
            GetInstrumentPort();
        }

        public xSAChannel(ApplicationHostType hostType)
        {
            // Only instrument-hosted types read the registry. Other types keep the current shared
            // port.
            if (hostType != null && hostType.InstrumentHosted)
                GetInstrumentPort();
        }
	 
        public bool InstrumentServerPortNeeded
        {
            get { return _instrumentServerPortNeeded; }
            internal set { _instrumentServerPortNeeded = value; }
        }

        public bool PhysicsServerPortNeeded
        {
            get { return _physicsServerPortNeeded; }
            internal set { _physicsServerPortNeeded = value; }
        }

        public int Port
        {
			get {
                return _instrumentPort;
			}
		}

        public int PhysicsPort
        {
            get {
                return _physicsPort;
			}
		}

        private void GetInstrumentPort()
        {
            // The current port is passed as the fallback, then published for other components.
            RegHelper.TryGetKeyValue(RegistryKeys.InstConfig, "InstrumentPort", out _instrumentPort, _instrumentPort);
            InstrumentServiceProvider.AddKeyValue("InstrumentPort", _instrumentPort);
        }

        public void CreateChannel()
        {
            CreateInstrumentServerPort();
            CreatePhysicsClientPort();
		}

        /// <summary>
        /// Sets both ports equal, so CreatePhysicsServerChannel registers no channel of its own.
        /// </summary>
        public void CreateChannel(int instrumentPort)
        {
            _instrumentPort = instrumentPort;
            _physicsPort    = instrumentPort;
		    // The published value is removed and re-added whenever the port changes, so readers
		    // see the current port.
		    InstrumentServiceProvider.RemoveKeyValue("InstrumentPort");
            InstrumentServiceProvider.AddKeyValue("InstrumentPort", _instrumentPort);
            CreateChannel();
        }
        ///<summary>
		/// Creates a TCP remoting channel to the instrument
		///</summary>
        public void CreateInstrumentServerPort()
        {
            if (!_instrumentServerPortNeeded)
                return;

            if (!_physicsServerPortNeeded && _instrumentPort == _physicsPort)
            {
                // Assuming Physics and all clients are running an old SW build that does not support Instrument Server,
                // calls to Physics Service by all clients would return "No connection could be made ...", so we need
                //  to avoid using _physicsPort for instrument port.
                _instrumentPort = PortUtil.GetNextAvailablePort(0);                
                InstrumentServiceProvider.RemoveKeyValue("InstrumentPort");
                InstrumentServiceProvider.AddKeyValue("InstrumentPort", _instrumentPort);                    
            }
			int attempts = 0;
			bool success = false;
			// Up to 5 tries. Each failure waits 2 s and picks a free port, so the worst case is
			// about 10 s. The post-increment leaves attempts at 6 after 5 failures, hence attempts
			// - 1 in the log.
			while(!success && attempts++ < 5)
			{
				try
				{
					RegisterIpv4Ipv6ServerChannels("xSA", ref _instrumentPort);
					InstrumentServiceProvider.RemoveKeyValue("InstrumentPort");
					InstrumentServiceProvider.AddKeyValue("InstrumentPort", _instrumentPort);
					success = true;
				}
				catch(Exception e)
				{
					MessageLogger.Instance.PublishData("Unable to Register Channel " + _instrumentPort.ToString(), EventLogEntryType.Error);
					MessageLogger.Instance.PublishException(e);
					Thread.Sleep(2000);
					_instrumentPort = PortUtil.GetNextAvailablePort(0);
				    InstrumentServiceProvider.RemoveKeyValue("InstrumentPort");
                    InstrumentServiceProvider.AddKeyValue("InstrumentPort", _instrumentPort);
				}
			}
			// Failure is only logged. Callers continue with a published port that no channel
			// serves.
			if (!success)
			{
				MessageLogger.Instance.PublishData("Unable to Register Channel " + _instrumentPort.ToString() + " after " + (attempts - 1) + " attempts", EventLogEntryType.Error);
			}
		}

		///<summary>
		/// Creates a TCP remoting channel to the Physics Service
		///</summary>
		private void CreatePhysicsClientPort()
		{
            // A client channel takes no port. Its name must be unique among registered channels,
            // so registering it twice fails, and the catch below logs that.
            var remotingProps = new ListDictionary();
			remotingProps["name"]      = "xSAPY";
			remotingProps["typeFilterLevel"] = "Full";
			remotingProps["includeVersions"] = "False";
			remotingProps["secure"]    = "False";
			remotingProps["machineName"] = Environment.MachineName;
			try
			{
				// The formatter gets only its own properties: Mono rejects the channel's.
				var formatterProps = new Hashtable { { "includeVersions", remotingProps["includeVersions"] } };
				var channel = new TcpClientChannel(remotingProps, new BinaryClientFormatterSinkProvider(formatterProps, null));
				ChannelServices.RegisterChannel(channel, false);
		        var diagRuntimeData = InstrumentServiceProvider.GetService<IDiagRuntimeData>();
				if (diagRuntimeData != null)
				{
					diagRuntimeData.AddCodeMarker(DiagRuntimeCategory.FrameworkRemoting, "RegisterChannel",
							string.Format("Type={0}, Name={1}", channel.GetType().Name, channel.ChannelName));
				}
		    }
		    catch(Exception e)
			{
				MessageLogger.Instance.PublishException(e);
			}
		}

		public void CreatePhysicsServerChannel()
		{
			if (!_physicsServerPortNeeded)
  				return;

            var port = _instrumentPort;
            if (_instrumentPort == _physicsPort)
            {
                return;
                // The Physics Service is part of the Inst Server, so we will register Inst Server channels.
            }
            else
                port = _physicsPort;

			try
			{
				RegisterIpv4Ipv6ServerChannels("Physics", ref port);
				// Registration may have swapped in a free port, so it is stored back.
				_physicsPort = port;
			}
			catch(Exception e)
			{
				MessageLogger.Instance.PublishException(e);
			}
		}


        ///<summary>
		/// Registers all server channels (TCP + binary formatter) that can be used for remoting.
		/// The channel names are "xSA1_v4", "xSA2_v4", ..., "xSA1_v6", ..., "xSAlocal_v6", "xSAlocal_v4".
		/// Note that the "xSAlocal" name without suffix is not registered, in order to allow local
		/// other services register local port without registration conflict. Maybe we don't want to do this.
		/// Only the loopback channels accept the full type filter; those bound to the host addresses take the low one.
		/// A port found taken is replaced by a free one, and port returns the one the channels use.
		///</summary>
        public static void RegisterIpv4Ipv6ServerChannels(string name, ref int port)
        {
            // A DNS failure propagates. In CreateInstrumentServerPort it is caught and retried on
            // a new port.
            IPAddress[] addresses = Dns.GetHostAddresses(Dns.GetHostName());
            if (addresses == null)
                throw new RemotingException("No IP addresses found to bind remoting channels.");

            var props = new ListDictionary();
            props["port"] = port;
            props["typeFilterLevel"] = "Low";
            props["includeVersions"] = "False";
            try { props["machineName"] = Dns.GetHostName(); }
            catch { props["machineName"] = Environment.MachineName; }
            props["secure"] = "False";
            // The suffix counts only addresses that get a channel. For example, v4, link-local v6,
            // v6 give xSA1_v4 and xSA2_v6.
            int suffix = 1;
            foreach (IPAddress address in addresses)
            {
                if ((address.AddressFamily == AddressFamily.InterNetworkV6) && Socket.OSSupportsIPv6 && !address.IsIPv6LinkLocal)
                    props["name"] = name + suffix + "_v6";
                else if (address.AddressFamily == AddressFamily.InterNetwork)
                    props["name"] = name + suffix + "_v4";
                else
                    continue;
                
                props["bindTo"] = address.ToString();
                // On a conflict, a free port is taken, and this address and all later ones,
                // loopback included, use it. Addresses already registered keep the old port, and
                // the ref port returns the new one.
                if (!RegisterChannel(props))
                {
                    port = PortUtil.GetNextAvailablePort(0);
                    props["port"] = port;
                    RegisterChannel(props);
                }
                suffix += 1;
            }

            props["typeFilterLevel"] = "Full";    // loopback only: local callers may pass callbacks
            // REGISTER local loop-back IPv6 address first, otherwise the IPv6 channel is
            // NEVER CALLED.
            if (Socket.OSSupportsIPv6)
            {
                props["name"] = name + "local" + "_v6";
                props["bindTo"] = IPAddress.IPv6Loopback.ToString();    // "::1"
                RegisterChannel(props);
            }

            props["name"] = name + "local" + "_v4";
            props["bindTo"] = IPAddress.Loopback.ToString();            // "127.0.0.1"
            RegisterChannel(props);
        }

        private static bool RegisterChannel(ListDictionary channelProperties)
		{
            // The channel name is not part of the key, so the same address on another port
            // registers again.
            string key = channelProperties["bindTo"] + ":" + channelProperties["port"];
            // A channel already registered counts as success.
            if (_registeredChannels.ContainsKey(key))
                return true;

			try
			{
				// The formatter gets only its own properties: Mono rejects the channel's.
				var formatterProps = new Hashtable { { "typeFilterLevel", channelProperties["typeFilterLevel"] }, { "includeVersions", channelProperties["includeVersions"] } };
				var serverProvider = new BinaryServerFormatterSinkProvider(formatterProps, null);
				var channel = new TcpServerChannel(channelProperties, serverProvider);
				ChannelServices.RegisterChannel(channel, false);
                _registeredChannels.Add(key, channelProperties["port"].ToString());

				var diagRuntimeData = InstrumentServiceProvider.GetService<IDiagRuntimeData>();
				if (diagRuntimeData != null)
				{
					diagRuntimeData.AddCodeMarker(DiagRuntimeCategory.FrameworkRemoting, "RegisterChannel",
						string.Format("Type={0}, Name={1}, URI='{2}'", channel.GetType().Name, channel.ChannelName, channel.GetChannelUri()));
				}
				return true;
			}
			catch (Exception e)
			{
			    // This may be a new instance of Inst error - we can't handle it here but afer Origin, it should handle
                // error from instrument manager.
				var sb = new StringBuilder();
				sb.Append("TcpServerChannel:" + MessageLogger.IDictionaryToString(channelProperties)).
					Append(Environment.NewLine);
				Process process = Process.GetCurrentProcess();
				Thread thread = Thread.CurrentThread;
                sb.AppendLine("Process Information:");
				sb.AppendFormat("    Process ID & Thread ID & Name: #{0} - {1} - {2} - {3}",
								process.Id, thread.ManagedThreadId,
								thread.IsThreadPoolThread ? " (Pool)" : "",
								string.IsNullOrEmpty(thread.Name) ? "Unknown" : thread.Name).
					Append(Environment.NewLine);
				sb.Append(Environment.StackTrace);
				MessageLogger.Instance.PublishException(sb.ToString(), e, EventLogEntryType.Information);

				return false;
			}
		}
    }	 
}
