/*
 * Registers the appliance services in a dependency injection container. The runtime detector and
 * the configuration factory get a new instance on every resolve, while one runtime factory
 * instance is shared for the container's lifetime.
 */
using Dalvitec.OPC.Appliance;
using Dalvitec.OPC.Appliance.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace Dalvitec.OPC.Appliance.DependencyInjection.Extensions
{
    public static class ApplianceExtension
    {
        public static IServiceCollection AddAppliance(this IServiceCollection services)
        {
            return services.AddTransient<IRuntimeDetector, RuntimeDetector>()
                .AddTransient<IApplianceRuntimeConfigurationFactory, ApplianceRuntimeConfigurationFactory>()
                .AddSingleton<IApplianceRuntimeFactory, ApplianceRuntimeFactory>();
        }
    }
}
