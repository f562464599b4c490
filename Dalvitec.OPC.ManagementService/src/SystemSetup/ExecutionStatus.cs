/*
 * States a setup run reports; UNKNOWN is the zero member, so unset fields hold it.
 */
namespace Dalvitec.OPC.ManagementService.SystemSetup;

public enum ExecutionStatus
{
    UNKNOWN,
    APPLYING,
    PENDING_REBOOT,
    COMPLETED,
    ROLLING_BACK,
    ROLLED_BACK,
    ABORTING,
    ABORTED,
}
