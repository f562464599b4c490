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

    /// <summary>
    /// The constructor fills nothing, so routes stays null and HasNetworkOverlap throws on any
    /// table built by Read.
    /// </summary>
    private RoutingTable() { }

    [DllImport("iphlpapi", CharSet = CharSet.Auto)]
    private static extern int GetIpForwardTable(IntPtr pIpForwardTable, ref int pdwSize, bool bOrder);

    public static RoutingTable Read()
    {
      return new RoutingTable();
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
