/*
 * Binds five named configuration sections to their options types so each can be injected through
 * the options system. Call it while building the host, because it reads the configuration from the
 * HostBuilderContext.
 */
using Dalvitec.OPC.Configuration.Options;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Dalvitec.OPC.Configuration.DependencyInjection.Extensions;

public static class ConfigurationExtension
{
    public static void AddConfiguration(this IServiceCollection services, HostBuilderContext hostBuilder)
    {
        // Each section string equals that type's OPTION_NAME constant, so renaming a section means
        // changing both.
        services.Configure<ApplicationOptions>(hostBuilder.Configuration.GetSection("Application"));
        services.Configure<ApplianceOptions>(hostBuilder.Configuration.GetSection("Appliance"));
        services.Configure<NetworkOptions>(hostBuilder.Configuration.GetSection("Network"));
        services.Configure<HyperVOptions>(hostBuilder.Configuration.GetSection("HyperV"));
        services.Configure<VirtualBoxOptions>(hostBuilder.Configuration.GetSection("VirtualBox"));
    }
}
