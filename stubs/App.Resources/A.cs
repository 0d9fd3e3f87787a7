// Stand-in for the maker's licence helper, which can't be had: it names this machine's MAC address
// and refuses every licence key.
using System.Linq;
using System.Net.NetworkInformation;

namespace App.Resources
{
    public static class A
    {
        /// <summary>
        /// MAC address of the first interface that is up and not loopback, or "" without one.
        /// </summary>
        public static string m()
        {
            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            return nic == null ? "" : string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// Stands for the key verification: no key is accepted.
        /// </summary>
        public static bool m(string key)
        {
            return false;
        }
    }
}
