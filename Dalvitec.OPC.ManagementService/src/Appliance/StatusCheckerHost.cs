/*
 * Hosts the status checker as a background service: starting the host launches the checker's
 * polling loop, stopping it asks the loop to cancel, and disposing the host disposes the checker.
 */
using Dalvitec.OPC.ManagementService.Appliance.Contracts;
using Dalvitec.OPC.ManagementService.BroadcasterChannel.Contracts;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Dalvitec.OPC.ManagementService.Appliance;

internal class StatusCheckerHost : IHostedService, IDisposable
{
    private IStatusChecker statusChecker;


    public StatusCheckerHost(
        IBroadcasterChannel<ApplianceStatus> broadcaster,
        IStatusChecker statusChecker)
    {
        this.statusChecker = statusChecker;
    }

    public void Dispose()
    {
        statusChecker.Dispose();
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        Log.Information("Starting appliance status checker");
        // The polling task is not awaited, so startup returns at once while checks keep running in
        // the background.
        this.statusChecker.RunAsync();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Log.Information("Stopping appliance status checker");
        this.statusChecker.Stop();
        return Task.CompletedTask;
    }
}
