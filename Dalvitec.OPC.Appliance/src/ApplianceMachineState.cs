namespace Dalvitec.OPC.Appliance
{
    /// <summary>
    /// Computed appliance state
    /// </summary>
    public enum ApplianceMachineState
    {
        /// <summary>
        /// UNKNOWN is the fallback for Hyper-V states with no mapping; MISSING means the VM is not
        /// registered.
        /// </summary>
        UNKNOWN,
        OFF,
        STARTING,
        RUNNING,
        STOPPING,
        MISSING,
    }
}
