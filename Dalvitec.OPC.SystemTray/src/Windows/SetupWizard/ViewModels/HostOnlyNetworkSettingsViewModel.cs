/*
 * Collects the host-only network's address, mask and DNS servers, either fixed defaults or user
 * entries checked by validation attributes, and on Validate derives gateway and client addresses
 * into the shared options model. IsNetworkDefault and OnActivated both refill the four backing
 * fields with the defaults while the default choice is on; IsNetworkCustom only toggles visibility
 * and turns on the RequiredIf checks. Navigation goes back to the migration page when a previous
 * version is installed, otherwise to welcome, and forward always to summary.
 */
using System.Net;
using IPNetwork = System.Net.IPNetwork2;
using System.Windows;
using Dalvitec.OPC.SystemTray.ComponentModel.DataAttributes;
using Dalvitec.OPC.SystemTray.Enums;
using Dalvitec.OPC.SystemTray.Models;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels.Contracts;

using Serilog;
using IPAllocationStrategy = Dalvitec.OPC.Configuration.IPAllocationStrategy;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels;
internal class HostOnlyNetworkSettingsViewModel : BaseViewModel, IHostOnlyNetworkSettingsViewModel
{
	private const string DEFAULT_NETWORK_ADDRESS = "172.29.255.252";
	private const string DEFAULT_SUBNET_MASK = "255.255.255.252";
	private const string DEFAULT_DNS1 = "1.1.1.1";
	private const string DEFAULT_DNS2 = "1.0.0.1";

	private bool isNetworkCustom;
	private bool isNetworkDefault = true;
	private string networkAddress = string.Empty;
	private string subnetMask = string.Empty;
	private string dns1 = string.Empty;
	private string dns2 = string.Empty;

	public HostOnlyNetworkSettingsViewModel(OptionsRoot configurationRoot) : base(configurationRoot)
	{
	}

	public override string GetPreviousPage()
	{
		return !this.model.Migration.HasPreviousDalvitecVersionInstalled ? "welcome" : "migration";
	}

	public override string GetNextPage()
	{
		return "summary";
	}

	/// <summary>
	/// Holds zero or one index: the model's ExistingInterfaceIndex when present. The IPv4Network
	/// attribute on NetworkAddress names this property as its interface-ignore list.
	/// </summary>
	public List<uint> ExistingInterfaceIndexes
	{
		get
		{
		    var indexes = new List<uint>();

			if (this.model.Network.ExistingInterfaceIndex != null)
			{
				indexes.Add((uint)this.model.Network.ExistingInterfaceIndex);
			}

			return indexes;
		}
	}

	public bool IsNetworkDefault
	{
		get => this.isNetworkDefault;
		set
		{
			SetProperty(ref this.isNetworkDefault, value);

			if (value == true)
			{
				// SetProperty with the public property name raises change events, so the bound
				// fields show the defaults.
				SetProperty(ref this.networkAddress, DEFAULT_NETWORK_ADDRESS, nameof(NetworkAddress));
				SetProperty(ref this.subnetMask, DEFAULT_SUBNET_MASK, nameof(SubnetMask));
				SetProperty(ref this.dns1, DEFAULT_DNS1, nameof(DNS1));
				SetProperty(ref this.dns2, DEFAULT_DNS2, nameof(DNS2));
			}

			OnPropertyChanged(nameof(NetworkAutoVisibility));
			OnPropertyChanged(nameof(NetworkCustomVisibility));

		}
	}

	public Visibility NetworkAutoVisibility => this.isNetworkDefault ? Visibility.Visible : Visibility.Collapsed;

	public bool IsNetworkCustom
	{
		get => this.isNetworkCustom;
		set
		{
			SetProperty(ref this.isNetworkCustom, value);

			OnPropertyChanged(nameof(NetworkAutoVisibility));
			OnPropertyChanged(nameof(NetworkCustomVisibility));
		}
	}

	public Visibility NetworkCustomVisibility => this.isNetworkCustom ? Visibility.Visible : Visibility.Collapsed;

	[RequiredIf(nameof(IsNetworkCustom), ErrorMessage = "A network address is required")]
	[IPv4Network(
		CheckHostRoutingTable = true,
		SubnetMaskPropertyName = nameof(SubnetMask),
		Ranges = IPv4Range.PRIVATE,
		IgnoreInterfaceIndexPropertyName = nameof(ExistingInterfaceIndexes))]
	public string NetworkAddress { get => this.networkAddress; set => this.networkAddress = value; }

	[RequiredIf(nameof(IsNetworkCustom), ErrorMessage = "A subnet mask is required")]
	[IPv4SubnetMask]
	public string SubnetMask { get => this.subnetMask; set => this.subnetMask = value; }

	[RequiredIf(nameof(IsNetworkCustom), ErrorMessage = "A preferred DNS server address is required")]
	[IPv4Address]
	public string DNS1 { get => this.dns1; set => this.dns1 = value; }

	[IPv4Address]
	public string DNS2 { get => this.dns2; set => this.dns2 = value; }

	public override bool Validate()
	{
		if (!base.Validate())
		{
			return false;
		}

		// The entries are copied into the model before parsing, so a parse failure still leaves
		// them there while Validate returns false.
		this.model.Network.NetworkAddress = this.networkAddress;
		this.model.Network.Subnet = this.subnetMask;
		this.model.Network.Dns1 = this.dns1;
		this.model.Network.Dns2 = this.dns2;

		try
		{
			// The entered network under the chosen mask; split by that mask, it is its own last subnet.
			var parsedNetwork = IPNetwork.Parse(this.model.Network.NetworkAddress, this.model.Network.Subnet);
			var cidrSubnetMask = IPNetwork.ToCidr(IPAddress.Parse(this.model.Network.Subnet));
			var subnetList = parsedNetwork.Subnet(cidrSubnetMask);

			// https://www.rfc-editor.org/rfc/rfc3021.html#section-2.2 - Point to Point networks have a network address and a broadcast address which are exactly the same. Use the last IP address in the network for the client.
			var ipAddressCollection =  subnetList[subnetList.Count - 1].ListIPAddress(Filter.Usable);

			this.model.Network.IPAllocationStrategy = IPAllocationStrategy.STATIC;
			this.model.Network.Gateway = ipAddressCollection[0].ToString();
			this.model.Network.IpAddress = ipAddressCollection[1].ToString();

			return true;
		}
		catch (Exception e)
		{
			// Parse failures are logged at Information level and surface only as a failed page
			// validation.
			Log.Information(e, "Problem parsing network credentials");
			return false;
		}
	}

	protected override void OnActivated()
	{
		// Fills in defaults on each activation while default mode is on, since the backing fields
		// start as empty strings.
		if (IsNetworkDefault)
		{
			SetProperty(ref networkAddress, DEFAULT_NETWORK_ADDRESS, nameof(NetworkAddress));
			SetProperty(ref subnetMask, DEFAULT_SUBNET_MASK, nameof(SubnetMask));
			SetProperty(ref dns1, DEFAULT_DNS1, nameof(DNS1));
			SetProperty(ref dns2, DEFAULT_DNS2, nameof(DNS2));
		}
	}

	/// <summary>
	/// Maps the wizard page contract's IsActive onto the base class flag.
	/// </summary>
	bool SetupWizard.Contracts.IWizardPageViewModel.IsActive { get => base.IsActive; set => base.IsActive = value; }
}
