/*
 * This server-streaming call subscribes a new channel on the status broadcaster, maps each domain
 * status to its protobuf message and writes it to the client. Passing sendLastItem starts the
 * stream with the most recent status, so a new client doesn't wait for a change. The loop ends
 * when the call's cancellation token fires, and the finally block unregisters the channel on every
 * exit path.
 */
using Dalvitec.OPC.GRPC;
using Dalvitec.OPC.ManagementService.BroadcasterChannel.Contracts;
using Grpc.Core;
using DomainApplianceStatus = Dalvitec.OPC.ManagementService.Appliance.ApplianceStatus;

namespace Dalvitec.OPC.ManagementService.GRPC.Services;

/// <summary>
/// Streams each appliance status the status checker broadcasts, starting with the last one, until
/// the client goes.
/// </summary>
public class ApplianceStatusService : Dalvitec.OPC.GRPC.ApplianceStatus.ApplianceStatusBase
{
    private readonly IBroadcasterChannel<DomainApplianceStatus> statusBroadcaster;

    public ApplianceStatusService(IBroadcasterChannel<DomainApplianceStatus> statusBroadcaster)
    {
        this.statusBroadcaster = statusBroadcaster;
    }

    public override async Task StreamApplianceStatus(ApplianceStatusRequest request, IServerStreamWriter<ApplianceStatusResponse> responseStream, ServerCallContext context)
    {
        var channel = await statusBroadcaster.CreateChannel(sendLastItem: true);
        try
        {
            // ReadAllAsync throws OperationCanceledException when the client leaves or the
            // deadline passes; the empty catch turns that into a normal end of the stream.
            await foreach (var status in channel.Reader.ReadAllAsync(context.CancellationToken))
            {
                // The enum casts map by numeric value, so domain and protobuf members are matched
                // by number, not by name.
                var response = new ApplianceStatusResponse
                {
                    ApplianceMachineState = (ApplianceMachineState)status.ApplianceMachineState,
                    OPCState = (OPCState)status.OpcState,
                    ProblemCount = status.ProblemCount,
                };
                foreach (var instance in status.Instances)
                {
                    // Protobuf string fields reject null, so missing URLs are sent as empty
                    // strings.
                    response.Instances.Add(new ApplianceInstance
                    {
                        Name = instance.Key,
                        HelpCentreUrl = instance.Value.Help_Centre ?? string.Empty,
                        AgentAppUrl = instance.Value.Agent_App ?? string.Empty,
                    });
                }
                await responseStream.WriteAsync(response);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // This also runs when a write fails, so the channel created for this call is
            // unregistered however the stream ends.
            statusBroadcaster.UnregisterChannel(channel);
        }
    }
}
