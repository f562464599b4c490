/*
 * Page named "summary" over an ISummaryViewModel, whose forward button reads "Setup" instead of
 * the base label; other buttons and navigation keep WizardPage defaults.
 */
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Controls;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels.Contracts;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.Pages;

public partial class SummaryPage : WizardPage
{
    public override string PageName { get { return "summary"; } }
    public override string? ForwardButtonText { get { return "Setup"; } }

    public SummaryPage(ISummaryViewModel viewModel)
        : base(viewModel)
    {
        InitializeComponent();
    }
}
