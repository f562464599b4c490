/*
 * Finds the host's preferred local address by asking PowerShell for the cheapest default route and
 * then for the addresses on that route's interface.
 */
namespace Dalvitec.OPC.Host
{
  using Dalvitec.OPC.Shell.Contracts;

  using System.Collections.Generic;
  using System.Linq;

  using Dalvitec.OPC.Host.Models;

  public static class Network
  {
    public static string DefaultRouteIPAddress(IPowerShell powershell)
    {
      var defaultRoute = powershell.Execute<List<NetRoute>>("Get-NetRoute | Where-Object { $_.DestinationPrefix -eq '0.0.0.0/0' } | Sort-Object { $_.RouteMetric + $_.InterfaceMetric }", false).First();
      var ipAddresses = powershell.Execute<List<AdapterIPAddress>>($"Get-NetIPAddress -InterfaceIndex {defaultRoute.InterfaceIndex}", false);
      // Moves IPv4 addresses ahead of all others; List.Sort is unstable, so order within one
      // family is not kept.
      ipAddresses.Sort((a, b) =>
      {
        if (a.AddressFamily == AddressFamily.IPv4 && b.AddressFamily != AddressFamily.IPv4)
        {
          return -1;
        }

        if (a.AddressFamily != AddressFamily.IPv4 && b.AddressFamily == AddressFamily.IPv4)
        {
          return 1;
        }
        return 0;
      });
      // With no IPv4 address, an IPv6 one is returned.
      return ipAddresses.First().IPAddress;
    }
  }
}
