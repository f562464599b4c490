/*
 * Maps a runtime type to its appliance runtime configuration.
 */
using Dalvitec.OPC.Appliance.Models;
using Dalvitec.OPC.Configuration;

namespace Dalvitec.OPC.Appliance.Contracts;

public interface IApplianceRuntimeConfigurationFactory
{
    ApplianceRuntimeConfiguration Get(ApplianceRuntimeType runtimeType);
}
