/*
 * Declares a check of whether a network overlaps any route, skipping listed interfaces.
 */
namespace Dalvitec.OPC.Host.Networking.Contracts
{
  using System.Collections.Generic;
  using System.Net;

  internal interface IRoutingTable
  {
    bool HasNetworkOverlap(IPAddress network, IPAddress subnet, List<uint> ignoredInterfaceIndexes);
  }
}
