/*
 * Welcome page that disables backward navigation and chooses the next page id from the migration
 * state.
 */
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Contracts;
using Dalvitec.OPC.SystemTray.Models;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels.Contracts;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels;

internal class WelcomeViewModel : BaseViewModel, IWelcomeViewModel
{
    public WelcomeViewModel(OptionsRoot configurationRoot) : base(configurationRoot) { }

    public override bool CanGoBackward()
    {
        return false;
    }

    /// <summary>
    /// If a previous version is detected, this returns "unsupported_dalvitec_v5". Otherwise setup
    /// continues with "host_only_network".
    /// </summary>
    public override string GetNextPage()
    {
        if (this.model.Migration.HasPreviousDalvitecVersionInstalled)
        {
            return "unsupported_dalvitec_v5";
        }
        return "host_only_network";
    }

    bool IWizardPageViewModel.IsActive { get => IsActive; set => IsActive = value; }
}
