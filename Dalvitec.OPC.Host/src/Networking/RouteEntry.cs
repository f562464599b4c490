/*
 * Models one route (destination, mask, interface index) and tests whether a network and subnet
 * mask share an address range with it.
 */
namespace Dalvitec.OPC.Host.Networking
{
  using System;
  using System.Net;

  public class RouteEntry
  {
    public RouteEntry(IPAddress destination, IPAddress mask, uint interfaceIndex)
    {
      Destination = destination;
      Mask = mask;
      InterfaceIndex = interfaceIndex;
    }

    public IPAddress Destination { get; }
    public IPAddress Mask { get; }
    public uint InterfaceIndex { get; }

    public bool IsDefaultRoute
    {
      get
      {
        var bytes = Destination.GetAddressBytes();

        foreach (byte b in bytes)
        {
          if (b != 0)
            return false;
        }

        return true;
      }
    }

    /// <summary>
    /// Throws ArgumentException for an all-zero network; network and subnet need as many bytes as
    /// the route's destination and mask.
    /// </summary>
    public bool Overlaps(IPAddress network, IPAddress subnet)
    {
      var destinationBytes = Destination.GetAddressBytes();
      var networkBytes = network.GetAddressBytes();

      var maskBytes = Mask.GetAddressBytes();
      var subnetBytes = subnet.GetAddressBytes();

      // True when the network is all zeros, which is rejected.
      bool isZeroNetwork = true;

      for (int i = 0; i < networkBytes.Length; i++)
      {
        if (networkBytes[i] != 0)
        {
          isZeroNetwork = false;
          break;
        }
      }

      if (isZeroNetwork)
      {
        throw new ArgumentException("A valid network address was not supplied");
      }

      var combinedMaskBytes = maskBytes;

      for (int i = 0; i < maskBytes.Length; i++)
      {
        if (maskBytes[i] > subnetBytes[i])
        {
          combinedMaskBytes = subnetBytes;
          break;
        }
      }

      for (int i = destinationBytes.Length - 1; i >= 0; i--)
      {
        if ((destinationBytes[i] & combinedMaskBytes[i]) != (networkBytes[i] & combinedMaskBytes[i]))
        {
          return false;
        }
      }

      return true;
    }
  }
}
