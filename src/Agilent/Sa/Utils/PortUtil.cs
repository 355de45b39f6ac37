using System;
using System.Net;
using System.Net.Sockets;

namespace Agilent.SA.Utils
{
    /// <summary>Finds free TCP ports on this machine.</summary>
    public static class PortUtil
    {
        /// <summary>
        /// The first port from <paramref name="startPort"/> up that nothing listens on; 0 lets the
        /// system pick a free one.
        /// </summary>
        public static int GetNextAvailablePort(int startPort)
        {
            for (int port = startPort; port <= IPEndPoint.MaxPort; port++)
            {
                var listener = new TcpListener(IPAddress.Any, port);
                try
                {
                    listener.Start();
                    return ((IPEndPoint)listener.LocalEndpoint).Port;
                }
                catch (SocketException)
                {
                    if (port == 0) throw;
                }
                finally
                {
                    listener.Stop();
                }
            }
            throw new InvalidOperationException("No free TCP port from " + startPort);
        }
    }
}
