/*
 * These gRPC calls act on the appliance runtime's default machine, which is looked up anew through
 * the runtime factory on every call. Start, shutdown and reset fail with FailedPrecondition when
 * the runtime or the machine is missing. Delete needs only a runtime and tolerates a missing
 * machine. The session URL call returns an empty response instead of throwing. Options are read
 * through CurrentValue at call time, so a changed name, secret or network mode applies from the
 * next call.
 */
using Dalvitec.OPC.Appliance.Contracts;
using Dalvitec.OPC.Configuration.Options;
using Dalvitec.OPC.GRPC;
using Dalvitec.OPC.RestClient.Contracts;
using Grpc.Core;
using Microsoft.Extensions.Options;

namespace Dalvitec.OPC.ManagementService.GRPC.Services;

/// <summary>
/// Starts, shuts down, resets and deletes the runtime's default machine, and asks its controller
/// for a management session URL.
/// </summary>
public class ApplianceControlService : Dalvitec.OPC.GRPC.ApplianceControl.ApplianceControlBase
{
    private readonly IApplianceRuntimeFactory applianceRuntimeFactory;
    private readonly IClientFactory clientFactory;
    private readonly IOptionsMonitor<ApplianceOptions> applianceOptions;
    private readonly IOptionsMonitor<NetworkOptions> networkOptions;

    public ApplianceControlService(
        IApplianceRuntimeFactory applianceRuntimeFactory,
        IClientFactory clientFactory,
        IOptionsMonitor<ApplianceOptions> applianceOptions,
        IOptionsMonitor<NetworkOptions> networkOptions)
    {
        this.applianceRuntimeFactory = applianceRuntimeFactory;
        this.clientFactory = clientFactory;
        this.applianceOptions = applianceOptions;
        this.networkOptions = networkOptions;
    }

    /// <summary>
    /// Throwing RpcException makes gRPC send the caller FailedPrecondition with this message rather
    /// than an unknown error.
    /// </summary>
    private IApplianceRuntime Runtime => applianceRuntimeFactory.Runtime
        ?? throw new RpcException(new Status(StatusCode.FailedPrecondition, "No appliance runtime is configured"));

    /// <summary>
    /// Because Runtime is read first, a missing runtime reports its own message before the machine
    /// is looked up.
    /// </summary>
    private IApplianceMachine Machine => Runtime.DefaultMachine
        ?? throw new RpcException(new Status(StatusCode.FailedPrecondition, $"Appliance {applianceOptions.CurrentValue.Name} not found"));

    public override async Task<StartApplianceResponse> StartAppliance(StartApplianceRequest request, ServerCallContext context)
    {
        // Awaiting lets a failure of Start reach the caller as this call's error; the response
        // carries no data.
        await Machine.Start();
        return new StartApplianceResponse();
    }

    public override async Task<ShutdownApplianceResponse> ShutdownAppliance(ShutdownApplianceRequest request, ServerCallContext context)
    {
        await Machine.Shutdown();
        return new ShutdownApplianceResponse();
    }

    public override async Task<ResetApplianceResponse> ResetAppliance(ResetApplianceRequest request, ServerCallContext context)
    {
        await Machine.Reset();
        return new ResetApplianceResponse();
    }

    public override Task<DeleteApplianceResponse> DeleteAppliance(DeleteApplianceRequest request, ServerCallContext context)
    {
        // Read once up front, so a missing runtime throws before anything is logged or deleted.
        var runtime = Runtime;
        Serilog.Log.Information("Deleting appliance (files: {0}, network: {1})", request.DeleteFiles, request.DeleteNetwork);
        // A missing default machine is skipped rather than treated as an error, so the network can
        // still be deleted.
        runtime.DefaultMachine?.Delete(request.DeleteFiles);
        if (request.DeleteNetwork)
        {
            // The network is chosen by the configured mode at call time, not through the machine,
            // and is deleted whether or not a machine was found.
            runtime.GetNetwork(networkOptions.CurrentValue.NetworkMode).Delete();
        }
        return Task.FromResult(new DeleteApplianceResponse());
    }

    public override Task<GenerateSessionUrlResponse> GenerateSessionUrl(GenerateSessionUrlRequest request, ServerCallContext context)
    {
        // Empty without a runtime, a machine or its address: the callers open only a URL they get.
        var ipAddress = applianceRuntimeFactory.Runtime?.DefaultMachine?.IPAddress;
        if (string.IsNullOrEmpty(ipAddress))
        {
            return Task.FromResult(new GenerateSessionUrlResponse());
        }

        // A client is built per call from the machine's current address and the configured secret.
        var client = clientFactory.Create(ipAddress, applianceOptions.CurrentValue.Secret);
        return Task.FromResult(new GenerateSessionUrlResponse { SessionURL = client.GenerateSessionUrl() });
    }
}
