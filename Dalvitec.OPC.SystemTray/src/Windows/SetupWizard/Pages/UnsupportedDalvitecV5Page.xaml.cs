using System.Windows;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Controls;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels.Contracts;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.Pages;

/// <summary>
/// Shown when a previous Dalvitec v5 is installed, which this setup can't run beside.
/// </summary>
public partial class UnsupportedDalvitecV5Page : WizardPage
{
    public override string PageName { get { return "unsupported_dalvitec_v5"; } }

    public override string? ForwardButtonText { get { return "Finish"; } }

    public override Visibility? CancelButtonVisibility { get { return Visibility.Hidden; } }

    public override bool CanGoBackward { get { return false; } }

    public UnsupportedDalvitecV5Page(IUnsupportedDalvitecV5ViewModel viewModel)
        : base(viewModel)
    {
        InitializeComponent();
    }
}
