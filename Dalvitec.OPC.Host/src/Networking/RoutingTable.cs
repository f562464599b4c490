namespace Dalvitec.OPC.Host.Networking
{
  using Dalvitec.OPC.Host.Networking.Contracts;

  using System;
  using System.Collections.Generic;
  using System.Net;
  using System.Runtime.InteropServices;
  using Serilog;

  /// <summary>
  /// Route list checked for clashes with a proposed network.
  /// </summary>
  public class RoutingTable : IRoutingTable
  {
    private readonly List<RouteEntry> routes;

    private RoutingTable(List<RouteEntry> routes)
    {
      this.routes = routes;
    }

    [DllImport("iphlpapi", CharSet = CharSet.Auto)]
    private static extern int GetIpForwardTable(IntPtr pIpForwardTable, ref int pdwSize, bool bOrder);

    /// <summary>
    /// Reads the host's IPv4 routes: the table is a route count followed by its rows.
    /// </summary>
    public static RoutingTable Read()
    {
      int size = 0;
      // The first call only reports the buffer size the table needs.
      GetIpForwardTable(IntPtr.Zero, ref size, true);
      var buffer = Marshal.AllocHGlobal(size);
      try
      {
        var result = GetIpForwardTable(buffer, ref size, true);
        if (result != 0)
        {
          throw new System.ComponentModel.Win32Exception(result);
        }

        var table = Marshal.PtrToStructure<IPForwardTable>(buffer);
        var rowSize = Marshal.SizeOf<IpForwardTableRow>();
        var routes = new List<RouteEntry>();
        for (var i = 0; i < table.Size; i++)
        {
          var row = Marshal.PtrToStructure<IpForwardTableRow>(buffer + Marshal.SizeOf<IPForwardTable>() + i * rowSize);
          routes.Add(new RouteEntry(new IPAddress(row.Destination), new IPAddress(row.Mask), row.IfIndex));
        }
        return new RoutingTable(routes);
      }
      finally
      {
        Marshal.FreeHGlobal(buffer);
      }
    }

    /// <summary>
    /// Default routes are skipped since they would overlap every network; routes on ignored
    /// interfaces are skipped too.
    /// </summary>
    public bool HasNetworkOverlap(IPAddress network, IPAddress subnet, List<uint> ignoredInterfaceIndexes)
    {
      foreach (var route in routes)
      {
        if (route.IsDefaultRoute || ignoredInterfaceIndexes.Contains(route.InterfaceIndex))
        {
          Log.Information($"Default route or ignored interface");
          continue;
        }

        // Stops at the first overlapping route.
        if (route.Overlaps(network, subnet))
          return true;
      }
      return false;
    }

    #region Private types

    private struct IPForwardTable
    {
        public uint Size;
    }

    /// <summary>
    /// The structure returned by GetIpForwardTable
    /// </summary>
    private struct IpForwardTableRow
    {
        /// <summary>
        /// Destination IP address
        /// </summary>
        internal uint Destination;

        /// <summary>
        /// Subnet mask
        /// </summary>
        internal uint Mask;

        /// <summary>
        /// Route policy
        /// </summary>
        internal uint Policy;

        /// <summary>
        /// Next (gateway) IP address
        /// </summary>
        internal uint NextHop;

        /// <summary>
        /// Interface index
        /// </summary>
        internal uint IfIndex;

        /// <summary>
        /// Route type
        /// </summary>
        internal uint Type;

        /// <summary>
        /// Route protocol
        /// </summary>
        internal uint Proto;

        /// <summary>
        /// Age
        /// </summary>
        internal uint Age;

        /// <summary>
        /// Autonomous system number
        /// </summary>
        internal uint NextHopAS;

        /// <summary>
        /// First route metric
        /// </summary>
        internal uint Metric1;

        /// <summary>
        /// Second route metric
        /// </summary>
        internal uint Metric2;

        /// <summary>
        /// Third route metric
        /// </summary>
        internal uint Metric3;

        /// <summary>
        /// Fourth route metric
        /// </summary>
        internal uint Metric4;

        /// <summary>
        /// Fifth route metric
        /// </summary>
        internal uint Metric5;
    }

    #endregion
  }
}
