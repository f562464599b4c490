/*
 * Registers the registry accessor with dependency injection.
 */
using Dalvitec.OPC.ProductDetection;
using Dalvitec.OPC.Registry.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace Dalvitec.OPC.Registry.DependencyInjection.Extensions;

public static class RegistryExtension
{
    public static IServiceCollection AddRegistry(this IServiceCollection services)
    {
        // A singleton is enough because RegistryAccessor keeps no state, and each hive property
        // builds a fresh key wrapper.
        return services.AddSingleton<IRegistryAccessor, RegistryAccessor>();
    }
}
