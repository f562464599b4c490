using System.Windows;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Controls;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels.Contracts;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.Pages;

/// <summary>
/// Shown when setup fails; its view model offers the error and the zipped logs.
/// </summary>
public partial class FailurePage : WizardPage
{
    public override string PageName { get { return "failure"; } }

    public override string? ForwardButtonText { get { return "Finish"; } }

    public override Visibility? CancelButtonVisibility { get { return Visibility.Hidden; } }

    public override bool CanGoBackward { get { return false; } }

    public FailurePage(IFailureViewModel viewModel)
        : base(viewModel)
    {
        InitializeComponent();
    }
}
