/*
 * Finds an address of the requested family on a network interface that is up and is not loopback,
 * as text. With no such address it returns the family's loopback address.
 */
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

public enum ADDRESSFAM
{
    IPv4,
    IPv6
}

public static class IPManager
{
    // Адрес этой машины в локальной сети; без сети остаётся адрес обратной петли
    public static string GetIP(ADDRESSFAM addressFamily)
    {
        AddressFamily family = addressFamily == ADDRESSFAM.IPv4 ? AddressFamily.InterNetwork : AddressFamily.InterNetworkV6;

        // Interfaces are taken in the order the system lists them, so with several networks the
        // first matching address wins.
        IPAddress address = NetworkInterface.GetAllNetworkInterfaces()
            .Where(ni => ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
            .Select(ua => ua.Address)
            .FirstOrDefault(a => a.AddressFamily == family);

        if (address == null)
        {
            address = family == AddressFamily.InterNetwork ? IPAddress.Loopback : IPAddress.IPv6Loopback;
        }
        return address.ToString();
    }
}
