/*
 * Registers a configuration built only from the command line and binds its Appliance and Network
 * sections to option types that are validated by data annotations.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Dalvitec.OPC.SystemTray.Models;

namespace Dalvitec.OPC.SystemTray.DependencyInjection.Extensions;

internal static class ConfigurationOptionsExtension
{
  public static void ConfigureConfigurationOptions(this IServiceCollection services)
  {
    // Keys use colon paths, so an argument such as --Appliance:Key=value becomes Key inside the
    // Appliance section.
    var configurationRoot = new ConfigurationBuilder()
      .AddCommandLine(Environment.GetCommandLineArgs())
      .Build();

    services.AddSingleton<IConfiguration>(configurationRoot);
    services.AddOptions<ApplianceOptions>()
      .Bind(configurationRoot.GetSection("Appliance"))
      .ValidateDataAnnotations();
    services.AddOptions<NetworkOptions>()
      .Bind(configurationRoot.GetSection("Network"))
      .ValidateDataAnnotations();
  }
}
