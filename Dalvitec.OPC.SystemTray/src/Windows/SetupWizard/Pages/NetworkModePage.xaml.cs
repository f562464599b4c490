/*
 * Wizard page named "network_mode" over an INetworkModeViewModel; only PageName is overridden, so
 * buttons and navigation follow WizardPage defaults.
 */
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Controls;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels.Contracts;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.Pages;

public partial class NetworkModePage : WizardPage
{
    public override string PageName { get { return "network_mode"; } }

    public NetworkModePage(INetworkModeViewModel viewModel)
        : base(viewModel)
    {
        InitializeComponent();
    }
}
