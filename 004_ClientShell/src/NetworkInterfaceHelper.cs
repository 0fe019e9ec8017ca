/*
 * Collects the host's local addresses by walking every network interface, skipping those that are
 * not up, and keeping the IPv4 and IPv6 unicast addresses of the rest. When no interface is up,
 * the list comes back empty.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ClientShell
{
    public static class NetworkInterfaceHelper
    {
        /// <summary>
        /// The IPv4 and IPv6 unicast addresses of the interfaces that are up.
        /// </summary>
        public static List<IPAddress> GetHostIPAddresses()
        {
            List<IPAddress> ips = new List<IPAddress>();
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Interfaces that are down, testing or in any other state but Up are skipped.
                if (ni.OperationalStatus != OperationalStatus.Up)
                    continue;
                foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
                {
                    // Addresses of other families are dropped. Loopback and link-local addresses
                    // are not filtered, so they appear whenever their interface is up.
                    if (ua.Address.AddressFamily == AddressFamily.InterNetwork || ua.Address.AddressFamily == AddressFamily.InterNetworkV6)
                        ips.Add(ua.Address);
                }
            }
            return ips;
        }
    }
}
