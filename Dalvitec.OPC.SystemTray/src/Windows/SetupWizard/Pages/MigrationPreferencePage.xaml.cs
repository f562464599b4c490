/*
 * Wizard page named "migration" over an IMigrationPreferenceViewModel; only PageName is
 * overridden, so buttons and navigation follow WizardPage defaults.
 */
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Controls;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels.Contracts;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.Pages;

public partial class MigrationPreferencePage : WizardPage
{
    public override string PageName { get { return "migration"; } }

    public MigrationPreferencePage(IMigrationPreferenceViewModel viewModel)
        : base(viewModel)
    {
        InitializeComponent();
    }
}
