/*
 * gRPC endpoints that start, resume, cancel and query system setup by handing work to the shared
 * setup runner. The streaming endpoint relays progress updates from a broadcaster channel only
 * while the runner reports APPLYING or ROLLING_BACK. The stream ends when the status leaves those
 * values or when the client cancels.
 */
using System.Linq;
using Dalvitec.OPC.ManagementService.BroadcasterChannel.Contracts;
using Dalvitec.OPC.ManagementService.SystemSetup;
using Dalvitec.OPC.ManagementService.SystemSetup.Contracts;
using Dalvitec.OPC.GRPC;
using Grpc.Core;
using Dalvitec.OPC.Configuration.Options;
using Microsoft.Extensions.Options;
using ConfigurationType = Dalvitec.OPC.ManagementService.SystemSetup.ConfigurationType;
using ExecutionStatus = Dalvitec.OPC.ManagementService.SystemSetup.ExecutionStatus;
using MigrationPreference = Dalvitec.OPC.ManagementService.SystemSetup.MigrationPreference;

namespace Dalvitec.OPC.ManagementService.GRPC.Services;

public class SystemSetupService : Dalvitec.OPC.GRPC.SystemSetup.SystemSetupBase
{
    private readonly ISystemSetupRunner systemSetupRunner;
    /// <summary>
    /// Each service instance gets its own broadcaster, and each streaming call takes one channel
    /// from it.
    /// </summary>
    private readonly IBroadcasterChannel<ProgressUpdate> progressBroadcaster;
    private readonly IOptionsMonitor<ApplianceOptions> applianceOptions;

    public SystemSetupService(
        ISystemSetupRunner systemSetupRunner,
        IBroadcasterChannel<ProgressUpdate> progressBroadcaster,
        IOptionsMonitor<ApplianceOptions> applianceOptions
    )
    {
        this.systemSetupRunner = systemSetupRunner;
        this.progressBroadcaster = progressBroadcaster;
        this.applianceOptions = applianceOptions;
    }

    /// <summary>
    /// Returns an empty response as soon as StartConverge returns; clients learn the outcome from
    /// GetSystemSetupExecutionStatus or the status stream.
    /// </summary>
    public override Task<StartSystemSetupResponse> StartSystemSetup(
        StartSystemSetupRequest request,
        ServerCallContext context
    )
    {
        Serilog.Log.Information("Performing system setup for {0}", request.ConfigurationType.ToString());
        Serilog.Log.Information("Network mode: {0}", request.NetworkMode.ToString());
        Serilog.Log.Information("Network IP allocation strategy: {0}", request.IPv4AllocationStrategy.ToString());
        Serilog.Log.Information("Network address: {0}", request.IPv4NetworkAddress);
        Serilog.Log.Information("Network IP: {0}", request.IPv4Address);
        Serilog.Log.Information("Network subnet: {0}", request.IPv4Subnet);
        Serilog.Log.Information("Network Gateway: {0}", request.IPv4Gateway);
        Serilog.Log.Information("Network DNS1: {0}", request.IPv4DNS1);
        Serilog.Log.Information("Network DNS2: {0}", request.IPv4DNS2);

        // CurrentValue is read on each call, so a secret added to configuration later is picked
        // up.
        string applianceAPISecret = applianceOptions.CurrentValue.Secret;
        if (string.IsNullOrEmpty(applianceAPISecret))
        {
            // With no configured secret, every call generates a new one, so two starts send
            // different secrets.
            PasswordGenerator.Password passwordGenerator = new PasswordGenerator.Password(30);
            applianceAPISecret = passwordGenerator.Next();
        }

        // Stays empty except for a bridged network with a static address; NAT or dynamic
        // allocation leaves no secure access host.
        string secureAccessHost = string.Empty;
        if (
            request.NetworkMode == NetworkMode.Bridged
            && request.IPv4AllocationStrategy == IPAllocationStrategy.Static
        )
        {
            secureAccessHost = request.IPv4Address;
        }

        // The enum fields are numeric casts, so the gRPC and setup enums must share underlying
        // values; an unmatched value comes through as an undefined enum without error.
        ConvergeRequest convergeRequest = new ConvergeRequest()
        {
            ConfigurationType = (ConfigurationType)request.ConfigurationType,
            ApplianceName = "Dalvitec",
            MigrationPreference = (MigrationPreference)request.MigrationPreference,
            ApplianceAPISecret = applianceAPISecret,
            SecureAccessHost = secureAccessHost,
            NetworkMode = (Configuration.NetworkMode)request.NetworkMode,
            IPv4AllocationStrategy = (Configuration.IPAllocationStrategy)request.IPv4AllocationStrategy,
            IPv4NetworkAddress = request.IPv4NetworkAddress,
            IPv4Address = request.IPv4Address,
            IPv4Subnet = request.IPv4Subnet,
            IPv4Gateway = request.IPv4Gateway,
            IPv4DNS1 = request.IPv4DNS1,
            IPv4DNS2 = request.IPv4DNS2,
        };
        systemSetupRunner.StartConverge(convergeRequest);

        return Task.FromResult(new StartSystemSetupResponse());
    }

    public override Task<ResumeSystemSetupResponse> ResumeSystemSetup(
        ResumeSystemSetupRequest request,
        ServerCallContext context
    )
    {
        systemSetupRunner.ResumeConverge();

        return Task.FromResult(new ResumeSystemSetupResponse());
    }

    public override Task<CancelSystemSetupResponse> CancelSystemSetup(
        CancelSystemSetupRequest request,
        ServerCallContext context
    )
    {
        Serilog.Log.Information("Cancelling of system setup requested");
        systemSetupRunner.CancelConverge();

        return Task.FromResult(new CancelSystemSetupResponse());
    }

    public override Task<SystemSetupExecutionStatusResponse> GetSystemSetupExecutionStatus(
        SystemSetupExecutionStatusRequest request,
        ServerCallContext context
    )
    {
        Serilog.Log.Information(
            "Execution status of system setup requested. Current execution status: {0}",
            systemSetupRunner.ExecutionStatus.ToString()
        );
        return Task.FromResult(
            new SystemSetupExecutionStatusResponse() { ExecutionStatus = (Dalvitec.OPC.GRPC.ExecutionStatus)systemSetupRunner.ExecutionStatus, }
        );
    }

    /// <summary>
    /// The stream stays open only while the runner reports one of these statuses.
    /// </summary>
    private static readonly ExecutionStatus[] IN_PROGRESS_EXECUTION_STATUSES =
        new[] { ExecutionStatus.APPLYING, ExecutionStatus.ROLLING_BACK };

    public override async Task StreamSystemSetupStatus(
        SystemSetupStatusRequest request,
        IServerStreamWriter<SystemSetupStatusResponse> responseStream,
        ServerCallContext context
    )
    {
        Serilog.Log.Information("System setup status stream opened.");

        // Register CancellationToken so we can gracefully abort the "await MoveNext()" loop.
        CancellationTokenSource cts = new CancellationTokenSource();
        // A client disconnect or deadline cancels the same source that a status change cancels, so
        // both paths end the read loop.
        context.CancellationToken.Register(() => cts.Cancel());

        // When the converge state is updated, it may result in the tasks changing.
        // In this event, abort the stream and let the client reconnect.
        void OnConvergeStateChange(ExecutionStatus status)
        {
            // A change to APPLYING or ROLLING_BACK keeps the stream open; any other status ends
            // it.
            if (IN_PROGRESS_EXECUTION_STATUSES.Contains(status) == true)
            {
                return;
            }
            cts.Cancel();
        }

        System.Threading.Channels.Channel<ProgressUpdate>? channel = null;
        try
        {
            // Subscribing before the status check ensures that a change arriving just after the
            // check still cancels the stream.
            systemSetupRunner.OnStatusChange += OnConvergeStateChange;
            // Returns without sending anything; the finally block still unsubscribes.
            if (IN_PROGRESS_EXECUTION_STATUSES.Contains(systemSetupRunner.ExecutionStatus) == false)
            {
                // Exit the method and close the stream if the executing is not in progress.
                return;
            }

            // No last item is requested, so the first message comes with the next broadcast that
            // differs from the previous one. The single-slot channel drops older updates, so a
            // slow client sees only the latest.
            channel = await progressBroadcaster.CreateChannel();
            var streamReadCancelToken = cts.Token;
            // Cancellation makes WaitToReadAsync throw OperationCanceledException, which the empty
            // catch absorbs to end the call normally.
            while (await channel.Reader.WaitToReadAsync(streamReadCancelToken))
            {
                while (channel.Reader.TryRead(out var update))
                {
                    var resp = new SystemSetupStatusResponse()
                    {
                        TotalTasks = update.TotalTasks,
                        CurrentTask = update.CurrentTask,
                        Message = update.Message,
                        CurrentTaskProgress = update.CurrentTaskProgress,
                        IsReverting = update.IsReverting,
                    };
                    // Each write is awaited before the next, since a gRPC response stream takes
                    // one write at a time.
                    await responseStream.WriteAsync(resp);
                }

                // Ends the loop if cancellation arrived while the queued updates were being
                // drained.
                streamReadCancelToken.ThrowIfCancellationRequested();
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // The channel is null when the stream returned early; otherwise unregistering removes
            // the subscriber and tells the runner one subscriber fewer.
            if (channel is not null)
            {
                progressBroadcaster.UnregisterChannel(channel);
            }

            // Detaching the handler keeps the runner from holding this call's cancellation source
            // after the call ends.
            systemSetupRunner.OnStatusChange -= OnConvergeStateChange;
        }
    }
}
