/*
 * Shape that Get-VM output is read into, keeping path and state.
 */
namespace Dalvitec.OPC.Appliance.HyperV.Models
{
    internal class VM
    {
        public string Path { get; set; }
        public string State { get; set; }
    }
}
