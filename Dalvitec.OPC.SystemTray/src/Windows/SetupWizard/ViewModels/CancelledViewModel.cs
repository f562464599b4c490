/*
 * Backs the terminal cancelled page: it keeps the base defaults, including no next page and a
 * permitted cancel, but disables going back.
 */
using Dalvitec.OPC.SystemTray.Models;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Contracts;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels.Contracts;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels
{
    internal class CancelledViewModel
        : BaseViewModel,
        ICancelledViewModel
    {
        public CancelledViewModel(OptionsRoot configurationRoot)
            : base(configurationRoot)
        {
        }

        bool IWizardPageViewModel.IsActive { get => IsActive; set => IsActive = value; }

        public override bool CanGoBackward()
        {
            return false;
        }
    }
}
