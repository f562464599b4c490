/*
 * Wires up appliance status reporting so that StatusChecker, IStatusChecker and
 * IBroadcastable<ApplianceStatus> all resolve to one shared instance, which feeds one broadcaster.
 */
using Dalvitec.OPC.ManagementService.Appliance;
using Dalvitec.OPC.ManagementService.Appliance.Contracts;
using Dalvitec.OPC.ManagementService.BroadcasterChannel;
using Dalvitec.OPC.ManagementService.BroadcasterChannel.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace Dalvitec.OPC.ManagementService.DependencyInjection.Extensions;

internal static class StatusCheckerExtension
{
    public static void AddStatusChecker(this IServiceCollection services)
    {
        services.AddSingleton<StatusChecker>();
        // Forwarding to the concrete registration keeps this from creating a second checker.
        services.AddSingleton<IStatusChecker>(s => s.GetRequiredService<StatusChecker>());
        // As a singleton, the broadcaster attaches to the checker once and detaches only when the
        // root container is disposed.
        services.AddSingleton<IBroadcasterChannel<ApplianceStatus>, BoundedBroadcasterChannel<ApplianceStatus>>();
        services.AddSingleton<IBroadcastable<ApplianceStatus>>(o => o.GetRequiredService<StatusChecker>());
    }
}
