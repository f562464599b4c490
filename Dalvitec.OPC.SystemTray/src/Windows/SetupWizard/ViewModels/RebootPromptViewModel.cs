/*
 * Reboot prompt wizard page that keeps all base page behaviour except backward navigation, which
 * it turns off.
 */
using Dalvitec.OPC.SystemTray.Enums;
using Dalvitec.OPC.SystemTray.Models;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Contracts;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels.Contracts;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels;

internal class RebootPromptViewModel : BaseViewModel, IRebootPromptViewModel
{
    public RebootPromptViewModel(OptionsRoot configurationRoot) : base(configurationRoot)
    {
    }

    /// <summary>
    /// Always false, so this page never offers a backward step.
    /// </summary>
    public override bool CanGoBackward()
    {
        return false;
    }

    /// <summary>
    /// Forwards the page interface's IsActive to the inherited property.
    /// </summary>
    bool IWizardPageViewModel.IsActive { get => IsActive; set => IsActive = value; }
}
