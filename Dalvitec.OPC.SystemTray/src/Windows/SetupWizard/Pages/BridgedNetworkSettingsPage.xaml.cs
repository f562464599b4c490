/*
 * Wizard page bound to an IBridgedNetworkSettingsViewModel handed to the WizardPage base; it names
 * itself "bridged_network" and overrides nothing else, so buttons and navigation keep the base
 * behaviour.
 */
using System.Windows;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Controls;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels.Contracts;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.Pages;

public partial class BridgedNetworkSettingsPage : WizardPage
{
    public BridgedNetworkSettingsPage(IBridgedNetworkSettingsViewModel viewModel)
        : base(viewModel)
    {
        InitializeComponent();
    }

    public override string PageName { get { return "bridged_network"; } }
}
