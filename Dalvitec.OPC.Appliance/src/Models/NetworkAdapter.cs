/*
 * Holds a host adapter's interface index and description.
 */
namespace Dalvitec.OPC.Appliance.Models
{
    internal class NetworkAdapter
    {
        public uint? InterfaceIndex { get; set; }

        public string InterfaceDescription { get; set; }
    }
}
