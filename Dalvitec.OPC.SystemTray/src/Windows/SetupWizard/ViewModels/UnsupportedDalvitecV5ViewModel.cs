/*
 * Wizard page for an unsupported previous installation, keeping base behaviour apart from turning
 * backward navigation off.
 */
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Contracts;
using Dalvitec.OPC.SystemTray.Enums;
using Dalvitec.OPC.SystemTray.Models;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels.Contracts;
using System.Windows;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels;

internal class UnsupportedDalvitecV5ViewModel : BaseViewModel, IUnsupportedDalvitecV5ViewModel
{
    public UnsupportedDalvitecV5ViewModel(OptionsRoot configurationRoot) : base(configurationRoot)
    {
    }

    /// <summary>
    /// Always false, so this page offers no backward step.
    /// </summary>
    public override bool CanGoBackward()
    {
        return false;
    }

    bool IWizardPageViewModel.IsActive { get => IsActive; set => IsActive = value; }
}
