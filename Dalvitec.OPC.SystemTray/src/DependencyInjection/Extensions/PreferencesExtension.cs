/*
 * Registers the settings window, the save-progress window and their view models with the
 * container, all as transient services.
 */
using Microsoft.Extensions.DependencyInjection;
using Dalvitec.OPC.SystemTray.Windows.Settings;
using Dalvitec.OPC.SystemTray.Windows.SaveSettingsProgress;

namespace Dalvitec.OPC.SystemTray.DependencyInjection.Extensions;

internal static class PreferencesExtension
{
  public static void ConfigurePreferences(this IServiceCollection services)
  {
    // Transient means each resolution builds a new instance, so no state carries over between
    // windows.
    services.AddTransient<SettingsViewModel>();
    services.AddTransient<SettingsWindow>();
    services.AddTransient<SaveSettingsProgressViewModel>();
    services.AddTransient<SaveSettingsProgressWindow>();
  }
}
