/*
 * Wizard page bound to an IHostOnlyNetworkSettingsViewModel via the WizardPage base; it names
 * itself "host_only_network" and overrides nothing else, leaving buttons and navigation to base
 * defaults.
 */
using System.Windows;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Controls;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels.Contracts;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.Pages;

public partial class HostOnlyNetworkSettingsPage : WizardPage
{
    public HostOnlyNetworkSettingsPage(IHostOnlyNetworkSettingsViewModel viewModel)
        : base(viewModel)
    {
        InitializeComponent();
    }

    public override string PageName { get { return "host_only_network"; } }
}
