using Dalvitec.OPC.Configuration;
using System;
using System.Net.NetworkInformation;

namespace Dalvitec.OPC.Appliance
{
    /// <summary>
    /// Addressing for the appliance network; all addresses are dotted strings, empty by default.
    /// </summary>
    public class NetworkConfiguration
    {
        /// <summary>
        /// Computer's network mode
        /// </summary>
        public NetworkMode NetworkMode { get; set; } = NetworkMode.BRIDGED;
        
        /// <summary>
        /// Network address allocated to Dalvitec
        /// </summary>
        public string NetworkAddress { get; set; } = String.Empty;

        /// <summary>
        /// Appliance's internal IP address
        /// </summary>
        public string IPAddress { get; set; } = String.Empty;

        /// <summary>
        /// Host PC's internal IPv4 address
        /// </summary>
        public string GatewayIPAddress { get; set; } = String.Empty;

        /// <summary>
        /// Network's subnet
        /// </summary>
        public string Subnet { get; set; } = String.Empty;
    }
}
