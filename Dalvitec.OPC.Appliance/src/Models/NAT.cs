/*
 * Holds a NAT object identified only by its name.
 */
namespace Dalvitec.OPC.Appliance.Models
{
    internal class NAT
    {
        public string Name { get; set; }
    }
}
