/*
 * Holds one NAT static port mapping as returned by Get-NetNATStaticMapping. MapPorts matches
 * mappings by ExternalPort and removes them by StaticMappingID.
 */
namespace Dalvitec.OPC.Appliance.HyperV.Models
{
    public class NetNATStaticMapping
    {
        public string ExternalIPAddress { get; set; } = string.Empty;
        public ushort ExternalPort { get; set; }
        public string InternalIPAddress { get; set; } = string.Empty;
        public int InternalPort { get; set; }
        public int StaticMappingID { get; set; }
    }
}
