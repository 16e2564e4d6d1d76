/*
 * Wraps the Connectivity plugin's shared CrossConnectivity.Current instance in static calls. One
 * call builds a readable status line, and two forward reachability checks with a default port and
 * timeout.
 */
using System.Threading.Tasks;
using Plugin.Connectivity;

namespace Evnotor.Mobile.CoreStandard.Helpers
{
    public static class ConnectivityHelper
    {
        public static string GetConnectivityString()
        {
            // Each list is joined with semicolons, e.g. "Connection Types: WiFi;Cellular". An
            // empty list yields an empty segment.
            return
                $"Connectivity Information: Is connected: {CrossConnectivity.Current.IsConnected}. " +
                $"Connection Types: {string.Join(";", CrossConnectivity.Current.ConnectionTypes)}. " +
                $"Bandwidths: {string.Join(";", CrossConnectivity.Current.Bandwidths)}";

        }

        public static Task<bool> IsReachable(string host, int msTimeout = 5000)
        {
            return CrossConnectivity.Current.IsReachable(host, msTimeout);
        }

        /// <summary>
        /// Timeouts are in milliseconds, and the port is 80 when only the host is given.
        /// </summary>
        public static Task<bool> IsRemoteReachable(string host, int port = 80, int msTimeout = 5000)
        {
            return CrossConnectivity.Current.IsRemoteReachable(host, port, msTimeout);
        }
    }
}
