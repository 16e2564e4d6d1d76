// Stand-in for Xam.Plugin.Connectivity: answers from this machine's network interfaces and a real TCP connect.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Plugin.Connectivity
{
    /// <summary>
    /// Reports connectivity from this machine's non-loopback interfaces that are up, plus a plain
    /// TCP connect, and has no ConnectivityChanged event as the plugin's Connectivity does.
    /// </summary>
    public enum ConnectionType
    {
        Cellular,
        WiFi,
        Desktop,
        Wimax,
        Other,
        Bluetooth
    }

    public class Connectivity
    {
        private static IEnumerable<NetworkInterface> Up => NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);

        public bool IsConnected => Up.Any();

        public IEnumerable<ConnectionType> ConnectionTypes => Up.Select(n =>
            n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? ConnectionType.WiFi
            : n.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? ConnectionType.Desktop
            : ConnectionType.Other).Distinct().ToList();

        public IEnumerable<ulong> Bandwidths => Up.Select(n => n.Speed > 0 ? (ulong)n.Speed : 0UL).ToList();

        public Task<bool> IsReachable(string host, int msTimeout = 5000)
        {
            return IsRemoteReachable(host, 80, msTimeout);
        }

        public async Task<bool> IsRemoteReachable(string host, int port = 80, int msTimeout = 5000)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    var connect = client.ConnectAsync(host, port);
                    return await Task.WhenAny(connect, Task.Delay(msTimeout)) == connect && !connect.IsFaulted && client.Connected;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public static class CrossConnectivity
    {
        public static Connectivity Current { get; } = new Connectivity();
    }
}
