/*
 * Registers ClientFactory as the singleton IClientFactory, so consumers take the factory from DI
 * and create a client for each host.
 */
using Dalvitec.OPC.RestClient.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace Dalvitec.OPC.RestClient.DependencyInjection.Extensions
{
    public static class RestClientExtension
    {
        public static void AddRestClient(this IServiceCollection services)
        {
            services.AddSingleton<IClientFactory, ClientFactory>();
        }
    }
}
