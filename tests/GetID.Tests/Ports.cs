using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace GetID.Tests
{
    // Free ports for the stand-ins that the tests start in-process
    public static class Ports
    {
        /// <summary>A port free on the first address and on every other address given (loopback by default).</summary>
        public static int FreePort(params string[] addresses)
        {
            if (addresses.Length == 0)
                addresses = new[] { "127.0.0.1" };
            while (true)
            {
                // Port 0 lets the OS choose an unused port on the first address.
                var listener = new TcpListener(IPAddress.Parse(addresses[0]), 0);
                listener.Start();
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // Stop releases the port so the caller can bind it.
                listener.Stop();
                // Retry with a new port if it is already taken on any other address.
                if (addresses.Skip(1).All(a => IsFree(a, port)))
                    return port;
            }
        }

        private static bool IsFree(string address, int port)
        {
            try
            {
                var listener = new TcpListener(IPAddress.Parse(address), port);
                listener.Start();
                listener.Stop();
                return true;
            }
            catch (SocketException)
            {
                // A port already in use, or an address that cannot be bound, counts as not free.
                return false;
            }
        }
    }
}
