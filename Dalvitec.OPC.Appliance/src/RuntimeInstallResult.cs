namespace Dalvitec.OPC.Appliance
{
    /// <summary>
    /// Result of trying to install the hypervisor runtime.
    /// </summary>
    public enum RuntimeInstallResult
    {
        /// <summary>
        /// Runtime has been installed
        /// </summary>
        COMPLETE,

        /// <summary>
        /// A machine reboot is required to continue installing the runtime
        /// </summary>
        REBOOT_REQUIRED,
    }
}
