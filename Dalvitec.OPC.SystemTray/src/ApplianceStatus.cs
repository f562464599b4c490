/*
 * Holds one snapshot from the service's appliance status stream: the appliance machine state, the
 * OPC state, a problem count and the instances. All values are set only in the constructor, and
 * Instances keeps the sequence that was passed in.
 */
using System.Collections.Generic;
using Dalvitec.OPC.GRPC;

namespace Dalvitec.OPC.SystemTray
{
    /// <summary>
    /// One status from the service's appliance status stream.
    /// </summary>
    public class ApplianceStatus
    {
        public ApplianceStatus(ApplianceMachineState applianceMachineState, OPCState opcState, uint problemCount, IEnumerable<Instance> instances)
        {
            ApplianceMachineState = applianceMachineState;
            OPCState = opcState;
            ProblemCount = problemCount;
            Instances = instances;
        }

        public ApplianceMachineState ApplianceMachineState { get; }
        public OPCState OPCState { get; }
        public uint ProblemCount { get; }
        public IEnumerable<Instance> Instances { get; }
    }
}
