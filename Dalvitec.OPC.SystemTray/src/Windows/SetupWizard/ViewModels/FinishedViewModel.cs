/*
 * Final wizard page: it adds nothing to the base class except mapping the page contract's IsActive
 * and refusing backward navigation.
 */
using Dalvitec.OPC.SystemTray.Models;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels.Contracts;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels;
internal class FinishedViewModel : BaseViewModel, IFinishedViewModel
{
	public FinishedViewModel(OptionsRoot configurationRoot) : base(configurationRoot)
	{
	}

	bool SetupWizard.Contracts.IWizardPageViewModel.IsActive { get => base.IsActive; set => base.IsActive = value; }

	public override bool CanGoBackward()
	{
		return false;
	}
}
