/*
 * Exposes the model's single NetworkMode as two mutually exclusive booleans and routes to bridged
 * or host-only settings by that mode.
 */
using Dalvitec.OPC.SystemTray.Models;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels.Contracts;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels;
internal class NetworkModeViewModel : BaseViewModel, INetworkModeViewModel
{
	public NetworkModeViewModel(OptionsRoot configurationRoot) : base(configurationRoot)
	{
	}

	public bool IsHostOnlyNetworkMode
	{
	    get => this.model.Network.NetworkMode == Configuration.NetworkMode.HOST_ONLY;
		set
		{
			// Setting false is ignored, so only selecting an option changes the mode; the other
			// getter then reads false.
			if (value) this.model.Network.NetworkMode = Configuration.NetworkMode.HOST_ONLY;
		}
	}

	public bool IsBridgedNetworkMode
	{
		get => this.model.Network.NetworkMode == Configuration.NetworkMode.BRIDGED;
		set
		{
			if (value) this.model.Network.NetworkMode = Configuration.NetworkMode.BRIDGED;
		}
	}

	public override string GetPreviousPage()
	{
		return !this.model.Migration.HasPreviousDalvitecVersionInstalled ? "welcome" : "migration";
	}

	public override string GetNextPage()
	{
		// Any mode other than BRIDGED leads to the host-only page.
		return this.model.Network.NetworkMode == Configuration.NetworkMode.BRIDGED ? "bridged_network" : "host_only_network";
	}

	bool SetupWizard.Contracts.IWizardPageViewModel.IsActive { get => base.IsActive; set => base.IsActive = value; }
}
