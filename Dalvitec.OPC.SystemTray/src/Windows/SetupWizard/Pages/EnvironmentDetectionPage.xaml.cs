/*
 * Wizard page named "environmentdetection" over an IEnvironmentDetectionViewModel; only PageName
 * is overridden, so buttons and navigation follow WizardPage defaults.
 */
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Controls;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels.Contracts;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.Pages;

public partial class EnvironmentDetectionPage : WizardPage
{
    public override string PageName { get { return "environmentdetection"; } }

    public EnvironmentDetectionPage(IEnvironmentDetectionViewModel viewModel)
        : base(viewModel)
    {
        InitializeComponent();
    }
}
