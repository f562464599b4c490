/*
 * Registers the five gRPC service classes as transient, so the container builds a new instance of
 * each service every time one is resolved.
 */
using Dalvitec.OPC.ManagementService.GRPC.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Dalvitec.OPC.ManagementService.DependencyInjection.Extensions;

internal static class GRPCServiceExtension
{
    public static void AddGRPCServices(this IServiceCollection services)
    {
        services.AddTransient<ConfigurationService>();
        services.AddTransient<SystemSetupService>();
        services.AddTransient<ApplianceStatusService>();
        services.AddTransient<ApplianceControlService>();
        services.AddTransient<EnvironmentService>();
    }
}
