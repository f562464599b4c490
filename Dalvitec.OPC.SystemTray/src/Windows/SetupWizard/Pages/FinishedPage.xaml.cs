/*
 * Page named "finished" over an IFinishedViewModel; like the cancelled and reboot pages, it hides
 * Cancel, labels the forward button "Finish" and disallows going back.
 */
using System.Windows;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Controls;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels.Contracts;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.Pages;

public partial class FinishedPage : WizardPage
{
    public override string PageName { get { return "finished"; } }
    public override string? ForwardButtonText { get { return "Finish"; } }
    public override Visibility? CancelButtonVisibility { get { return Visibility.Hidden; } }
    public override bool CanGoBackward { get { return false; } }

    public FinishedPage(IFinishedViewModel viewModel)
        : base(viewModel)
    {
        InitializeComponent();
    }
}
