/*
 * Builds the application's service provider: registry and shell services are registered first,
 * then configuration options, setup wizard and preferences, and the provider is built once from
 * that collection and returned.
 */
using System;
using Dalvitec.OPC.Registry.DependencyInjection.Extensions;
using Dalvitec.OPC.Shell.DependencyInjection.Extensions;
using Dalvitec.OPC.SystemTray.DependencyInjection.Extensions;
using Microsoft.Extensions.DependencyInjection;

namespace Dalvitec.OPC.SystemTray.DependencyInjection;

class ServiceContainer
{
    public static IServiceProvider Configure()
    {
        var services = new ServiceCollection();

        services.AddRegistry();
        services.AddShell();

        services.ConfigureConfigurationOptions();
        services.ConfigureSetupWizard();
        services.ConfigurePreferences();

        return services.BuildServiceProvider();
    }
}
