/*
 * Holds the bridged network page's choice between DHCP and static addressing plus the static IPv4
 * settings, writing each value straight into the shared network model as it is set. Validation
 * records the allocation strategy from the DHCP flag and, in DHCP mode, blanks every static field
 * first, so stale addresses do not survive and the RequiredIf rules bite only in static mode. The
 * page sits between network_mode and summary.
 */
using CommunityToolkit.Mvvm.Input;
using Dalvitec.OPC.SystemTray.Enums;
using Dalvitec.OPC.SystemTray.Models;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Contracts;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels.Contracts;
using System.Windows;
using System.Windows.Input;
using Dalvitec.OPC.SystemTray.ComponentModel.DataAttributes;
using IPAllocationStrategy = Dalvitec.OPC.Configuration.IPAllocationStrategy;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels
{
    internal class BridgedNetworkSettingsViewModel
        : BaseViewModel,
        IBridgedNetworkSettingsViewModel
    {
        private readonly ICommand networkIPAllocationStrategyChanged;

        /// <summary>
        /// The two flags are separate fields; only the DHCP flag decides the strategy written to
        /// the model, e.g. DHCP false gives STATIC whatever the static flag holds.
        /// </summary>
        private bool isNetworkIPAllocationStatic = false;

        private bool isNetworkIPAllocationFromDHCP = true;
        private string staticIPAddress = string.Empty;
        private string staticSubnetMask = string.Empty;
        private string staticDefaultGateway = string.Empty;
        private string staticDNS1 = string.Empty;
        private string staticDNS2 = string.Empty;

        public BridgedNetworkSettingsViewModel(OptionsRoot configurationRoot)
            : base(configurationRoot)
        {
            networkIPAllocationStrategyChanged = new RelayCommand(OnNetworkIPAllocationStrategyChanged);
        }

        public ICommand NetworkIPAllocationStrategyChanged => networkIPAllocationStrategyChanged;

        public bool IsNetworkIPAllocationFromDHCP
        {
            get => isNetworkIPAllocationFromDHCP;
            set => isNetworkIPAllocationFromDHCP = value;
        }

        public bool IsNetworkIPAllocationStatic
        {
            get => isNetworkIPAllocationStatic;
            set
            {
                isNetworkIPAllocationStatic = value;
                // The visibility is computed, so its change is announced here.
                OnPropertyChanged(nameof(NetworkIPAllocationStaticVisibility));
            }
        }

        /// <summary>
        /// Hidden rather than Collapsed keeps the static fields' space in the layout when DHCP is
        /// chosen.
        /// </summary>
        public Visibility NetworkIPAllocationStaticVisibility => isNetworkIPAllocationStatic ? Visibility.Visible : Visibility.Hidden;

        [RequiredIf(nameof(IsNetworkIPAllocationStatic))]
        [IPv4Address]
        public string StaticIPAddress
        {
            get => staticIPAddress;
            set
            {
                // The model is written before SetProperty, so it gets the value even when the
                // field is unchanged and no notification is raised.
                model.Network.IpAddress = value;
                SetProperty(ref staticIPAddress, value);
            }
        }

        [RequiredIf(nameof(IsNetworkIPAllocationStatic))]
        [IPv4SubnetMask]
        public string StaticSubnetMask
        {
            get => staticSubnetMask;
            set
            {
                model.Network.Subnet = value;
                SetProperty(ref staticSubnetMask, value);
            }
        }

        [RequiredIf(nameof(IsNetworkIPAllocationStatic))]
        [IPv4Address]
        public string StaticDefaultGateway
        {
            get => staticDefaultGateway;
            set
            {
                model.Network.Gateway = value;
                SetProperty(ref staticDefaultGateway, value);
            }
        }

        [RequiredIf(nameof(IsNetworkIPAllocationStatic))]
        [IPv4Address]
        public string StaticDNS1
        {
            get => staticDNS1;
            set
            {
                model.Network.Dns1 = value;
                SetProperty(ref staticDNS1, value);
            }
        }

        /// <summary>
        /// Carries only the address format rule, so unlike the other static fields it is not
        /// demanded in static mode.
        /// </summary>
        [IPv4Address]
        public string StaticDNS2
        {
            get => staticDNS2;
            set
            {
                model.Network.Dns2 = value;
                SetProperty(ref staticDNS2, value);
            }
        }

        bool IWizardPageViewModel.IsActive { get => IsActive; set => IsActive = value; }

        public override string? GetPreviousPage()
        {
            return "network_mode";
        }

        public override string? GetNextPage()
        {
            return "summary";
        }

        public override bool Validate()
        {
            // Set again here so the model matches the DHCP flag at the moment Next is pressed.
            model.Network.IPAllocationStrategy = isNetworkIPAllocationFromDHCP ? IPAllocationStrategy.DHCP : IPAllocationStrategy.STATIC;
            if (IsNetworkIPAllocationFromDHCP)
            {
                // Going through the setters clears the model's addresses too, so no static values
                // from an earlier choice remain.
                StaticIPAddress = string.Empty;
                StaticSubnetMask = string.Empty;
                StaticDefaultGateway = string.Empty;
                StaticDNS1 = string.Empty;
                StaticDNS2 = string.Empty;
            }
            return base.Validate();
        }

        private void OnNetworkIPAllocationStrategyChanged()
        {
            // Bound command run when the allocation option changes; it recomputes the strategy
            // from the DHCP flag alone.
            model.Network.IPAllocationStrategy = isNetworkIPAllocationFromDHCP ? IPAllocationStrategy.DHCP : IPAllocationStrategy.STATIC;
        }
    }
}
