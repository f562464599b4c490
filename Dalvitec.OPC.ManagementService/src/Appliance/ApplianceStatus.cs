/*
 * Immutable snapshot of the appliance's machine state, OPC state, problem count and string-keyed
 * instances; StatusCheckerExtension registers it as the item type broadcast through
 * BoundedBroadcasterChannel.
 */
using Dalvitec.OPC.Appliance;
using Dalvitec.OPC.RestClient.Models.Instance;

namespace Dalvitec.OPC.ManagementService.Appliance;

public class ApplianceStatus
{
    public ApplianceStatus(
        ApplianceMachineState applianceMachineState,
        OPCState opcState,
        uint problemCount,
        IDictionary<string, InstanceItem>? instanceList = null
    )
    {
        ApplianceMachineState = applianceMachineState;
        OpcState = opcState;
        ProblemCount = problemCount;
        // A null instance list becomes an empty dictionary, so Instances is never null for
        // readers.
        Instances = instanceList ?? new Dictionary<string, InstanceItem>();
    }

    public ApplianceMachineState ApplianceMachineState { get; }
    public OPCState OpcState { get; }
    public uint ProblemCount { get; }
    public IDictionary<string, InstanceItem> Instances { get; }
}
