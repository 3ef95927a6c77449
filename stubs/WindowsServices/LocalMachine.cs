// Stand-in for the Windows service control manager and WMI, hosts that can't be had here:
// only this machine can be reached; any other machine name acts as an unreachable server.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace WindowsServices
{
    internal static class LocalMachine
    {
        // True when the name is ".", this host's name, or a name that resolves to a loopback or local address.
        public static bool Is(string machineName)
        {
            if (machineName == "." || string.Equals(machineName, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(machineName, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase))
                return true;
            try
            {
                IPAddress[] local = Dns.GetHostAddresses(Dns.GetHostName());
                return Dns.GetHostAddresses(machineName).Any(a => IPAddress.IsLoopback(a) || local.Contains(a));
            }
            catch (SocketException) { return false; }
            catch (ArgumentException) { return false; }
        }
    }
}
