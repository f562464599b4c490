/*
 * Runtime network with a mode, a name and an optional interface index. It can be configured and
 * deleted, and it resolves a machine's external IP.
 */
using Dalvitec.OPC.Configuration;

namespace Dalvitec.OPC.Appliance.Contracts;

public interface IApplianceRuntimeNetwork
{
    NetworkMode Mode { get; }
    string Name { get; }
    uint? InterfaceIndex { get; }

    void Configure(NetworkConfiguration networkConfiguration);
    string GetMachineExternalIP(IApplianceMachine machine);
    void Delete();
}
