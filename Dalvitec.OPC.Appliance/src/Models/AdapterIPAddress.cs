/*
 * Holds one adapter address string with its socket address family.
 */
using System.Net.Sockets;

namespace Dalvitec.OPC.Appliance.Models
{
    internal class AdapterIPAddress
    {
        public string IPAddress { get; set; }

        public AddressFamily AddressFamily { get; set; }
    }
}
