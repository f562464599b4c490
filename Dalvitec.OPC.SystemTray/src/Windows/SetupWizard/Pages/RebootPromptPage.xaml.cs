/*
 * Page named "reboot_required" over an IRebootPromptViewModel; it hides Cancel, labels the forward
 * button "Finish" and disallows going back, the same settings as the finished and cancelled pages.
 */
using System.Windows;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Controls;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels.Contracts;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.Pages;

public partial class RebootPromptPage : WizardPage
{
    public override string PageName { get { return "reboot_required"; } }
    public override string? ForwardButtonText { get { return "Finish"; } }
    public override Visibility? CancelButtonVisibility { get { return Visibility.Hidden; } }
    public override bool CanGoBackward { get { return false; } }

    public RebootPromptPage(IRebootPromptViewModel viewModel)
        : base(viewModel)
    {
        InitializeComponent();
    }
}
