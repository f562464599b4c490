/*
 * This gRPC service reports the current configuration from options monitors: whether initial setup
 * is done, and the saved network options converted to their protobuf form. Both calls read
 * CurrentValue at call time and complete synchronously. GetConfiguration also tries to add the
 * host-only network's interface index from the appliance runtime. Any failure there is logged as a
 * warning, and the response is returned without the index.
 */
using Dalvitec.OPC.Appliance.Contracts;
using Dalvitec.OPC.Configuration.Options;
using Dalvitec.OPC.GRPC;
using Grpc.Core;
using Microsoft.Extensions.Options;

namespace Dalvitec.OPC.ManagementService.GRPC.Services;

/// <summary>
/// gRPC endpoint that reports whether initial setup was done and the saved network options.
/// </summary>
public class ConfigurationService : Dalvitec.OPC.GRPC.Configuration.ConfigurationBase
{
    private readonly IOptionsMonitor<ApplicationOptions> applicationOptions;
    private readonly IOptionsMonitor<NetworkOptions> networkOptions;
    private readonly IApplianceRuntimeFactory applianceRuntimeFactory;

    public ConfigurationService(
        IOptionsMonitor<ApplicationOptions> applicationOptions,
        IOptionsMonitor<NetworkOptions> networkOptions,
        IApplianceRuntimeFactory applianceRuntimeFactory)
    {
        this.applicationOptions = applicationOptions;
        this.networkOptions = networkOptions;
        this.applianceRuntimeFactory = applianceRuntimeFactory;
    }

    public override Task<GetConfigurationStatusResponse> GetConfigurationStatus(GetConfigurationStatusRequest request, ServerCallContext context)
    {
        // Only the setup flag is reported; nothing else of ApplicationOptions leaves the service.
        return Task.FromResult(new GetConfigurationStatusResponse
        {
            InitialSetupCompleted = applicationOptions.CurrentValue.InitialSetupCompleted
        });
    }

    public override Task<GetConfigurationResponse> GetConfiguration(GetConfigurationRequest request, ServerCallContext context)
    {
        // Read once, so every field comes from the same snapshot even if the options reload during
        // the call.
        var network = networkOptions.CurrentValue;
        // The enum casts go by numeric value between the configuration enums and the protobuf
        // ones, and null strings become empty because protobuf string fields don't accept null.
        var response = new GetConfigurationResponse
        {
            OptionsRoot = new ConfigurationOptionsRoot
            {
                NetworkOptions = new ConfigurationNetworkOptions
                {
                    NetworkMode = (Dalvitec.OPC.GRPC.NetworkMode)network.NetworkMode,
                    IPv4AllocationStrategy = (Dalvitec.OPC.GRPC.IPAllocationStrategy)network.IPAllocationStrategy,
                    IPv4NetworkAddress = network.NetworkAddress ?? string.Empty,
                    IPv4Address = network.IPAddress ?? string.Empty,
                    IPv4Subnet = network.Subnet ?? string.Empty,
                    IPv4Gateway = network.Gateway ?? string.Empty,
                    IPv4DNS1 = network.DNS1 ?? string.Empty,
                    IPv4DNS2 = network.DNS2 ?? string.Empty,
                }
            }
        };

        // The host-only network's interface, which the settings leave out of their route clash
        // check; a runtime that is not configured gives none.
        try
        {
            // The pattern matches only a non-null uint, so a runtime that is null through ?.
            // leaves ExistingNetworkInterfaceIndex unset.
            if (applianceRuntimeFactory.Runtime?.GetNetwork(Dalvitec.OPC.Configuration.NetworkMode.HOST_ONLY).InterfaceIndex is uint interfaceIndex)
            {
                response.ExistingNetworkInterfaceIndex = interfaceIndex;
            }
        }
        catch (Exception e)
        {
            // The failure is swallowed after logging, so the network options are still returned.
            Serilog.Log.Warning(e, "No existing network interface found");
        }

        return Task.FromResult(response);
    }
}
