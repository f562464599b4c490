/*
 * Registers the setup wizard with the container: one OptionsRoot per scope, a transient view model
 * behind each page interface, thirteen pages all under the WizardPage base type, the window and
 * the wizard view model. Pages and view models are rebuilt on every resolution, so only
 * OptionsRoot can carry choices from one page to the next.
 */
using Microsoft.Extensions.DependencyInjection;
using Dalvitec.OPC.SystemTray.Models;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels.Contracts;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Controls;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Pages;

namespace Dalvitec.OPC.SystemTray.DependencyInjection.Extensions;

internal static class SetupWizardExtension
{
  /// <summary>
  /// Pages see the same OptionsRoot only when they are resolved from the same scope, and a new
  /// scope starts with a fresh one.
  /// </summary>
  public static void ConfigureSetupWizard(this IServiceCollection services)
  {
    // shared state across multiple pages
    services.AddScoped<OptionsRoot>();

    // view models
    services.AddTransient<IEnvironmentDetectionViewModel, EnvironmentDetectionViewModel>();
    services.AddTransient<IWelcomeViewModel, WelcomeViewModel>();
    services.AddTransient<IMigrationPreferenceViewModel, MigrationPreferenceViewModel>();
    services.AddTransient<INetworkModeViewModel, NetworkModeViewModel>();
    services.AddTransient<IBridgedNetworkSettingsViewModel, BridgedNetworkSettingsViewModel>();
    services.AddTransient<IHostOnlyNetworkSettingsViewModel, HostOnlyNetworkSettingsViewModel>();
    services.AddTransient<ISummaryViewModel, SummaryViewModel>();
    services.AddTransient<IProgressViewModel, ProgressViewModel>();
    services.AddTransient<IFinishedViewModel, FinishedViewModel>();
    services.AddTransient<IFailureViewModel, FailureViewModel>();
    services.AddTransient<ICancelledViewModel, CancelledViewModel>();
    services.AddTransient<IUnsupportedDalvitecV5ViewModel, UnsupportedDalvitecV5ViewModel>();
    services.AddTransient<IRebootPromptViewModel, RebootPromptViewModel>();

    // pages
    services.AddTransient<WizardPage, EnvironmentDetectionPage>();
    // Several implementations share the WizardPage service type, so resolving
    // IEnumerable<WizardPage> returns all thirteen pages in registration order.
    services.AddTransient<WizardPage, WelcomePage>();
    services.AddTransient<WizardPage, MigrationPreferencePage>();
    services.AddTransient<WizardPage, NetworkModePage>();
    services.AddTransient<WizardPage, BridgedNetworkSettingsPage>();
    services.AddTransient<WizardPage, HostOnlyNetworkSettingsPage>();
    services.AddTransient<WizardPage, SummaryPage>();
    services.AddTransient<WizardPage, ProgressPage>();
    services.AddTransient<WizardPage, FinishedPage>();
    services.AddTransient<WizardPage, FailurePage>();
    services.AddTransient<WizardPage, CancelledPage>();
    services.AddTransient<WizardPage, UnsupportedDalvitecV5Page>();
    // This page is registered last, so a request for a single WizardPage resolves to it.
    services.AddTransient<WizardPage, RebootPromptPage>();

    // windows
    services.AddTransient<WizardWindow, SetupWizardWindow>();

    // wizard
    services.AddTransient<SetupWizardViewModel>();
  }
}
