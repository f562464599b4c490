/*
 * Holds a VM network adapter's device id and its reported IP addresses.
 */
namespace Dalvitec.OPC.Appliance.HyperV.Models
{
    internal class VMNetworkAdapter
    {
        public string DeviceId { get; set; } = string.Empty;
        public string[] IPAddresses { get; set; }
    }
}
