/*
 * Wizard page named "welcome" over an IWelcomeViewModel; only PageName is overridden, so buttons
 * and navigation follow WizardPage defaults.
 */
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Controls;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels.Contracts;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.Pages;

public partial class WelcomePage : WizardPage
{
    public override string PageName { get { return "welcome"; } }

    public WelcomePage(IWelcomeViewModel viewModel)
        : base(viewModel)
    {
        InitializeComponent();
    }
}
