/*
 * Holds a virtual switch's name and type, as read from Get-VMSwitch.
 */
namespace Dalvitec.OPC.Appliance.HyperV.Models
{
    public class VMSwitch
    {
        public string Name { get; set; } = string.Empty;
        public string SwitchType { get; set; } = string.Empty;
    }
}
