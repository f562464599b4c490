/*
 * Page named "cancelled", matching the name CancelledPageTransitionRequest asks for; it hides the
 * Cancel button, relabels the forward button "Finish" and disallows going back, using an
 * ICancelledViewModel.
 */
using System.Windows;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Controls;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels.Contracts;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.Pages;

public partial class CancelledPage : WizardPage
{
    public override string PageName { get { return "cancelled"; } }
    public override string? ForwardButtonText { get { return "Finish"; } }
    public override Visibility? CancelButtonVisibility { get { return Visibility.Hidden; } }
    public override bool CanGoBackward { get { return false; } }

    public CancelledPage(ICancelledViewModel viewModel)
        : base(viewModel)
    {
        InitializeComponent();
    }
}
