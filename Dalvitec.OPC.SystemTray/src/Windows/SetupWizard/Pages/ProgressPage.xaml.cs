/*
 * Page named "progress" that collapses the wizard background and, from its Loaded handler, tells
 * its IProgressViewModel to start system configuration.
 */
using System.Windows;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Controls;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels.Contracts;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.Pages;

public partial class ProgressPage : WizardPage
{
    public override string PageName { get { return "progress"; } }
    public override Visibility? WizardBackgroundVisibility { get { return Visibility.Collapsed; } }

    public ProgressPage(IProgressViewModel viewModel)
        : base(viewModel)
    {
        InitializeComponent();
    }

    private void WizardPage_Loaded(object sender, RoutedEventArgs e)
    {
        // DataContext must hold an IProgressViewModel here; a different non-null object throws
        // InvalidCastException, and null passes the cast but fails on the call below.
        IProgressViewModel viewModel = (IProgressViewModel)DataContext;
        viewModel.StartSystemConfiguration();
    }
}
