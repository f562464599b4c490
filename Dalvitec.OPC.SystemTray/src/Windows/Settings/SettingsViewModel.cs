/*
 * Backs the settings window that edits how the appliance is networked, either host-only or
 * bridged. OnActivated fetches the current configuration over gRPC, keeps each value as an
 * original and fills the fields of whichever mode is active. On OK, the validation attributes are
 * checked and the selected mode's fields are compared with the originals. A changed configuration
 * is then wrapped in an OptionsRoot and handed to a modal progress window. Mode checks compare
 * against the entries of NetworkModes, so the selected mode must be one of those two entries.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Dalvitec.OPC.Configuration;
using Dalvitec.OPC.SystemTray.ComponentModel;
using Dalvitec.OPC.SystemTray.ComponentModel.DataAttributes;
using Dalvitec.OPC.SystemTray.Enums;
using Dalvitec.OPC.SystemTray.Models;
using Dalvitec.OPC.SystemTray.Windows.SaveSettingsProgress;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Dalvitec.OPC.SystemTray.Windows.Settings;

public class SettingsViewModel : ObservableRecipientValidator
{
    private readonly ICommand okCommand;

    /// <summary>
    /// Index 0 is host-only and index 1 is bridged. The visibility and mode properties below
    /// compare SelectedNetworkMode with these entries by index, so reordering the list swaps their
    /// behaviour.
    /// </summary>
    public ObservableCollection<NetworkMode> NetworkModes { get; set; } = new() { new NetworkMode(Configuration.NetworkMode.HOST_ONLY, "Run Dalvitec in an isolated network"), new NetworkMode(Configuration.NetworkMode.BRIDGED, "Run Dalvitec directly on the network") };
    /// <summary>
    /// The injected appliance options are passed unchanged into the OptionsRoot that is saved. The
    /// selection starts as host-only until OnActivated replaces it.
    /// </summary>
    public SettingsViewModel(IOptions<ApplianceOptions> applianceOptions)
    {
        this.applianceOptions = applianceOptions.Value;
        this.okCommand = new RelayCommand<Window>(this.OnOkCommandClicked);
        this.selectedNetworkMode = NetworkModes[0];
    }

    /// <summary>
    /// OnActivated fills these originals. They are used only to decide whether OK changed anything;
    /// if OnActivated has not run, they stay host-only with empty strings.
    /// </summary>
    private Configuration.NetworkMode originalNetworkMode = Configuration.NetworkMode.HOST_ONLY;
    private string originalNetworkAddress = string.Empty;
    private string originalNetworkIPAddress = string.Empty;
    private string originalNetworkSubnetMask = string.Empty;
    private string originalNetworkDefaultGateway = string.Empty;
    private string originalNetworkDNS1 = string.Empty;
    private string originalNetworkDNS2 = string.Empty;

    public ICommand OkCommand
    {
        get => this.okCommand;
    }

    /// <summary>
    /// Holds zero or one index: the existing network interface, when the service reported one. The
    /// network-address validator reads it through IgnoreInterfaceIndexPropertyName. A new list is
    /// built on each read.
    /// </summary>
    [SuppressMessage("Usage", "CA2227:Collection properties should be read only")]
    public List<uint> ExistingInterfaceIndexes
    {
        get
        {
            var list = new List<uint>();
            if (this.existingNetworkInterfaceIndex != null) { list.Add(this.existingNetworkInterfaceIndex.Value); }
            return list;
        }
    }

    private readonly ApplianceOptions applianceOptions;
    private uint? existingNetworkInterfaceIndex;

    /// <summary>
    /// The bridged allocation strategy as loaded. It is compared on OK only on the bridged path,
    /// because the host-only path always saves static.
    /// </summary>
    private IPAllocationStrategy originalIPAllocationStrategy;

    private NetworkMode selectedNetworkMode;
    /// <summary>
    /// The setter raises change notifications for the two visibility properties, and this is what
    /// swaps the visible panel.
    /// </summary>
    public NetworkMode SelectedNetworkMode
    {
        get => this.selectedNetworkMode;
        set
        {
            this.selectedNetworkMode = value;
            this.OnPropertyChanged(nameof(HostOnlyNetworkVisibility));
            this.OnPropertyChanged(nameof(BridgedNetworkVisibility));
        }
    }



    public Visibility HostOnlyNetworkVisibility
    {
        get => this.SelectedNetworkMode != NetworkModes[0] ? Visibility.Collapsed : Visibility.Visible;
    }

    public bool IsHostOnlyNetworkMode
    {
        get => this.SelectedNetworkMode == NetworkModes[0];
    }

    public bool IsBridgedNetworkMode
    {
        get => this.SelectedNetworkMode == NetworkModes[1];
    }

    private string hostOnlyNetworkNetworkAddress = string.Empty;
    /// <summary>
    /// Host-only fields are required only while host-only is selected, through RequiredIf. The
    /// network check takes its mask from HostOnlyNetworkSubnetMask, accepts only private ranges,
    /// consults the host routing table and skips the interfaces in ExistingInterfaceIndexes.
    /// </summary>
    [RequiredIf(nameof(IsHostOnlyNetworkMode), ErrorMessage = "A network address is required")]
    [IPv4Network(Ranges = IPv4Range.PRIVATE, SubnetMaskPropertyName = nameof(HostOnlyNetworkSubnetMask), CheckHostRoutingTable = true, IgnoreInterfaceIndexPropertyName = nameof(ExistingInterfaceIndexes))]
    public string HostOnlyNetworkNetworkAddress
    {
        get => this.hostOnlyNetworkNetworkAddress;
        set => this.hostOnlyNetworkNetworkAddress = value;
    }

    private string hostOnlyNetworkSubnetMask = string.Empty;
    [RequiredIf(nameof(IsHostOnlyNetworkMode), ErrorMessage = "A subnet mask is required")]
    [IPv4SubnetMask]
    public string HostOnlyNetworkSubnetMask
    {
        get => this.hostOnlyNetworkSubnetMask;
        set => this.hostOnlyNetworkSubnetMask = value;
    }

    private string hostOnlyNetworkDNS1 = string.Empty;
    [RequiredIf(nameof(IsHostOnlyNetworkMode), ErrorMessage = "A preferred DNS server address is required")]
    [IPv4Address]
    public string HostOnlyNetworkDNS1
    {
        get => this.hostOnlyNetworkDNS1;
        set => this.hostOnlyNetworkDNS1 = value;
    }


    private string hostOnlyNetworkDNS2 = string.Empty;
    /// <summary>
    /// The second DNS server has a format check but no RequiredIf, so it is optional.
    /// </summary>
    [IPv4Address]
    public string HostOnlyNetworkDNS2
    {
        get => this.hostOnlyNetworkDNS2;
        set => this.hostOnlyNetworkDNS2 = value;
    }


    public Visibility BridgedNetworkVisibility
    {
        get => this.SelectedNetworkMode != NetworkModes[1] ? Visibility.Collapsed : Visibility.Visible;
    }


    /// <summary>
    /// A single backing value serves both radio-style properties below. Assigning false is ignored,
    /// so the strategy changes only when the other option is set to true.
    /// </summary>
    private IPAllocationStrategy bridgedNetworkIPAllocationStrategy;

    public bool IsBridgedNetworkIPAllocationFromDHCP
    {
        get => this.bridgedNetworkIPAllocationStrategy == IPAllocationStrategy.DHCP;
        set
        {
            if (value == true) { this.bridgedNetworkIPAllocationStrategy = IPAllocationStrategy.DHCP; }
        }
    }

    public bool IsBridgedNetworkIPAllocationStatic
    {
        get => this.bridgedNetworkIPAllocationStrategy == IPAllocationStrategy.STATIC;
        set
        {
            if (value == true) { this.bridgedNetworkIPAllocationStrategy = IPAllocationStrategy.STATIC; }
            // This notification is raised on every set, true or false, so the static-address
            // fields enable or disable with the choice.
            this.OnPropertyChanged(nameof(BridgedNetworkStaticFieldsEnabled));
        }
    }



    public bool BridgedNetworkStaticFieldsEnabled
    {
        get => this.bridgedNetworkIPAllocationStrategy == IPAllocationStrategy.STATIC;
    }


    private string bridgedNetworkIPAddress = string.Empty;
    public string BridgedNetworkIPAddress
    {
        get => this.bridgedNetworkIPAddress;
        set => this.bridgedNetworkIPAddress = value;
    }

    private string bridgedNetworkSubnetMask = string.Empty;
    public string BridgedNetworkSubnetMask
    {
        get => this.bridgedNetworkSubnetMask;
        set => this.bridgedNetworkSubnetMask = value;
    }

    private string bridgedNetworkDefaultGateway = string.Empty;
    public string BridgedNetworkDefaultGateway
    {
        get => this.bridgedNetworkDefaultGateway;
        set => this.bridgedNetworkDefaultGateway = value;
    }

    private string bridgedNetworkDNS1 = string.Empty;
    public string BridgedNetworkDNS1
    {
        get => this.bridgedNetworkDNS1;
        set => this.bridgedNetworkDNS1 = value;
    }

    private string bridgedNetworkDNS2 = string.Empty;
    public string BridgedNetworkDNS2
    {
        get => this.bridgedNetworkDNS2;
        set => this.bridgedNetworkDNS2 = value;
    }

    /// <summary>
    /// Runs on OK with the settings window as its parameter; the ?. calls allow a null window.
    /// </summary>
    public void OnOkCommandClicked(Window settingsWindow)
    {
        this.ValidateAllProperties();

        // On validation errors the method returns and the window stays open with its error
        // messages.
        if (this.HasErrors) { return; }

        // A fresh NetworkOptions starts from its defaults, and only the selected mode's fields are
        // filled in.
        var networkOptions = new NetworkOptions();
        networkOptions.NetworkMode = this.selectedNetworkMode.Id;

        if (this.IsHostOnlyNetworkMode)
        {
            // When nothing differs from what OnActivated loaded, the window closes without saving.
            // Bridged fields take no part in this comparison.
            if (this.selectedNetworkMode.Id == this.originalNetworkMode && this.originalNetworkAddress == this.hostOnlyNetworkNetworkAddress && this.originalNetworkSubnetMask == this.hostOnlyNetworkSubnetMask && this.originalNetworkDNS1 == this.hostOnlyNetworkDNS1 && this.originalNetworkDNS2 == this.hostOnlyNetworkDNS2)
            {
                settingsWindow?.Close();
                return;
            }

            // Host-only is always saved as static. The gateway and appliance address are derived
            // from the network, not entered.
            networkOptions.IPAllocationStrategy = IPAllocationStrategy.STATIC;
            networkOptions.NetworkAddress = this.hostOnlyNetworkNetworkAddress;
            networkOptions.Subnet = this.hostOnlyNetworkSubnetMask;
            networkOptions.Dns1 = this.hostOnlyNetworkDNS1;
            networkOptions.Dns2 = this.hostOnlyNetworkDNS2;

            var network = System.Net.IPNetwork2.Parse(networkOptions.NetworkAddress, networkOptions.Subnet);
            var cidr = System.Net.IPNetwork2.ToCidr(IPAddress.Parse(networkOptions.Subnet));
            var subNet = network.Subnet(cidr);
            var range = subNet[subNet.Count - 1].ListIPAddress(Filter.Usable);
            networkOptions.Gateway = range[0].ToString();
            networkOptions.IpAddress = range[1].ToString();
        }
        else if (this.IsBridgedNetworkMode)
        {
            // This comparison includes the allocation strategy and every address field, so
            // switching between DHCP and static alone counts as a change.
            if (this.selectedNetworkMode.Id == this.originalNetworkMode && this.originalIPAllocationStrategy == this.bridgedNetworkIPAllocationStrategy && this.originalNetworkIPAddress == this.bridgedNetworkIPAddress && this.originalNetworkSubnetMask == this.bridgedNetworkSubnetMask && this.originalNetworkDefaultGateway == this.bridgedNetworkDefaultGateway && this.originalNetworkDNS1 == this.bridgedNetworkDNS1 && this.originalNetworkDNS2 == this.bridgedNetworkDNS2)
            {
                settingsWindow?.Close();
                return;
            }

            // Bridged values are copied as entered, including the static-address fields when DHCP
            // is chosen.
            networkOptions.IPAllocationStrategy = this.bridgedNetworkIPAllocationStrategy;
            networkOptions.IpAddress = this.bridgedNetworkIPAddress;
            networkOptions.Subnet = this.bridgedNetworkSubnetMask;
            networkOptions.Gateway = this.bridgedNetworkDefaultGateway;
            networkOptions.Dns1 = this.bridgedNetworkDNS1;
            networkOptions.Dns2 = this.bridgedNetworkDNS2;
        }
        else
        {
            // Reached only when SelectedNetworkMode is neither entry of NetworkModes.
            throw new Exception("Unrecognised network mode");
        }

        // Migration is passed as null, so OptionsRoot supplies a default MigrationOptions.
        var optionsRoot = new Models.OptionsRoot(this.applianceOptions, networkOptions, null);
        // The progress window comes from the app's service provider. ShowDialog blocks until that
        // window closes, and only then is the settings window closed.
        var progressWindow = App.Current.Services.GetRequiredService<SaveSettingsProgressWindow>();
        progressWindow.Configuration = optionsRoot;
        progressWindow.ShowDialog();

        settingsWindow?.Close();
    }

    /// <summary>
    /// Runs when the recipient is activated. GetConfiguration is the blocking form of the call, so
    /// the calling thread waits for the reply.
    /// </summary>
    protected override void OnActivated()
    {
        // The connection uses mutual TLS: the client certificate is loaded from client.pfx in the
        // app data folder, and the server certificate is checked by a validator built from
        // service.pfx in the same folder.
        var clientAuthenticationCertificatePath = Path.Combine(App.Current.AppDataPath, "client.pfx");
        var httpClientHandler = new HttpClientHandler();
        httpClientHandler.ServerCertificateCustomValidationCallback = GRPC.ServiceCertificate.Validator(Path.Combine(App.Current.AppDataPath, "service.pfx"));
        httpClientHandler.ClientCertificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(clientAuthenticationCertificatePath)!);
        var channelOptions = new Grpc.Net.Client.GrpcChannelOptions() { HttpHandler = httpClientHandler };

        // The channel is disposed when the method returns, so it serves only this one request.
        using var grpcChannel = Grpc.Net.Client.GrpcChannel.ForAddress("https://localhost:28443", channelOptions);

        var grpcClient = new GRPC.Configuration.ConfigurationClient(grpcChannel);
        var grpcResponse = grpcClient.GetConfiguration(new GRPC.GetConfigurationRequest());

        // These casts assume that the gRPC enum numbers match the local enums.
        this.originalNetworkMode = (Configuration.NetworkMode)grpcResponse.OptionsRoot.NetworkOptions.NetworkMode;
        this.originalIPAllocationStrategy = (IPAllocationStrategy)grpcResponse.OptionsRoot.NetworkOptions.IPv4AllocationStrategy;
        this.originalNetworkAddress = grpcResponse.OptionsRoot.NetworkOptions.IPv4NetworkAddress;
        this.originalNetworkIPAddress = grpcResponse.OptionsRoot.NetworkOptions.IPv4Address;
        this.originalNetworkSubnetMask = grpcResponse.OptionsRoot.NetworkOptions.IPv4Subnet;
        this.originalNetworkDefaultGateway = grpcResponse.OptionsRoot.NetworkOptions.IPv4Gateway;
        this.originalNetworkDNS1 = grpcResponse.OptionsRoot.NetworkOptions.IPv4DNS1;
        this.originalNetworkDNS2 = grpcResponse.OptionsRoot.NetworkOptions.IPv4DNS2;

        // Kept for the network-address validator through ExistingInterfaceIndexes; it is null when
        // the reply carries no index.
        this.existingNetworkInterfaceIndex = grpcResponse.HasExistingNetworkInterfaceIndex ? grpcResponse.ExistingNetworkInterfaceIndex : null;

        var networkOptions = grpcResponse.OptionsRoot.NetworkOptions;
        // Only the active mode's fields are filled, and the other mode keeps its empty defaults.
        // The mode is set through the SelectedNetworkMode property so that the panel visibility
        // updates, while the field values are written to the backing fields directly.
        if (networkOptions.NetworkMode == GRPC.NetworkMode.HostOnly)
        {
            this.SelectedNetworkMode = this.NetworkModes[0];
            this.hostOnlyNetworkNetworkAddress = networkOptions.IPv4NetworkAddress;
            this.hostOnlyNetworkSubnetMask = networkOptions.IPv4Subnet;
            this.hostOnlyNetworkDNS1 = networkOptions.IPv4DNS1;
            this.hostOnlyNetworkDNS2 = networkOptions.IPv4DNS2;
        }
        else if (networkOptions.NetworkMode == GRPC.NetworkMode.Bridged)
        {
            this.SelectedNetworkMode = this.NetworkModes[1];
            // The bridged strategy is cast from the reply, so a later OK compares it with
            // originalIPAllocationStrategy, which was loaded the same way.
            this.bridgedNetworkIPAllocationStrategy = (IPAllocationStrategy)networkOptions.IPv4AllocationStrategy;
            this.bridgedNetworkIPAddress = networkOptions.IPv4Address;
            this.bridgedNetworkSubnetMask = networkOptions.IPv4Subnet;
            this.bridgedNetworkDefaultGateway = networkOptions.IPv4Gateway;
            this.bridgedNetworkDNS1 = networkOptions.IPv4DNS1;
            this.bridgedNetworkDNS2 = networkOptions.IPv4DNS2;
        }
    }
}
