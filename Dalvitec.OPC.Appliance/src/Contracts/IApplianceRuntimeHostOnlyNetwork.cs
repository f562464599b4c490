/*
 * Host-only network that can also map given ports to a machine.
 */
namespace Dalvitec.OPC.Appliance.Contracts;

public interface IApplianceRuntimeHostOnlyNetwork : IApplianceRuntimeNetwork
{
    void MapPorts(IApplianceMachine machine, IEnumerable<ushort> ports);
}
