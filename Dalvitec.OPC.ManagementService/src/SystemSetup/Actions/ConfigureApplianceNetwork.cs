/*
 * Configures the hypervisor network picked by the request's network mode, using the request's IPv4
 * address, network, gateway and subnet, and attaches it to the appliance VM if the context holds
 * one. It applies to every request and keeps the base class's empty Revert, so a rollback leaves
 * the network configured.
 */
using System.Threading;
using Dalvitec.OPC.Appliance;
using Dalvitec.OPC.Appliance.Contracts;
using Dalvitec.OPC.ManagementService.SystemSetup.Contracts;

namespace Dalvitec.OPC.ManagementService.SystemSetup.Actions;

public class ConfigureApplianceNetwork : BaseAction
{
    public override int Priority
    {
        get { return 90; }
    }

    public override bool ConvergeApplies(SetupContext context)
    {
        return true;
    }

    public override void Apply(SetupContext context, ISystemSetupRunner.ProgressChangeHandler progressChangeHandler, CancellationTokenSource cts)
    {
        progressChangeHandler("Configuring VM network");
        NetworkConfiguration networkConfiguration = new NetworkConfiguration
        {
            NetworkMode = context.ConvergeRequest.NetworkMode,
            NetworkAddress = context.ConvergeRequest.IPv4NetworkAddress,
            IPAddress = context.ConvergeRequest.IPv4Address,
            GatewayIPAddress = context.ConvergeRequest.IPv4Gateway,
            Subnet = context.ConvergeRequest.IPv4Subnet
        };

        // The network is looked up with the same NetworkMode that goes into the configuration, so
        // the settings land on the matching network.
        IApplianceRuntimeNetwork applianceNetwork = context.ApplianceRuntime.GetNetwork(context.ConvergeRequest.NetworkMode);
        applianceNetwork.Configure(networkConfiguration);
        // During a full install, ImportApplianceFile sets ApplianceMachine. When it is null, the
        // network is configured but not attached.
        context.ApplianceMachine?.Attach(applianceNetwork);
    }
}
