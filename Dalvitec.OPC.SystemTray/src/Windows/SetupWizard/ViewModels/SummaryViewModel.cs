/*
 * Read-only summary page that turns the shared options model into WPF Visibility values and plain
 * strings for display, and picks the pages on either side of it. Each Is... property tests one
 * enum value, or a runtime type together with the installed flag. It returns Visible on a match
 * and Collapsed otherwise, so at most one property of each related group is visible. The getters
 * compute from the model on every read and raise no notifications themselves, so OnActivated
 * announces all of them each time the page becomes active. Validate asks for confirmation only
 * when the appliance runtime is not installed yet.
 */
using ApplianceRuntimeType = Dalvitec.OPC.Configuration.ApplianceRuntimeType;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Contracts;
using Dalvitec.OPC.SystemTray.Enums;
using Dalvitec.OPC.SystemTray.Models;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels.Contracts;
using System.Windows;
using IPAllocationStrategy = Dalvitec.OPC.Configuration.IPAllocationStrategy;
using MigrationPreference = Dalvitec.OPC.GRPC.MigrationPreference;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels;

internal class SummaryViewModel : BaseViewModel, ISummaryViewModel
{
    public SummaryViewModel(OptionsRoot configurationRoot) : base(configurationRoot) { }

    /// <summary>
    /// Visible only for MigrationPreference.None. Migrate and Disable have their own properties
    /// below, so at most one of the three shows.
    /// </summary>
    public System.Windows.Visibility IsNoPreviousVersionInstalled
    {
        get
        {
            if (this.model.Migration.MigrationPreference == MigrationPreference.None)
            {
                return System.Windows.Visibility.Visible;
            }
            return System.Windows.Visibility.Collapsed;
        }
    }

    public System.Windows.Visibility IsMigratePreviousVersion
    {
        get
        {
            if (this.model.Migration.MigrationPreference == MigrationPreference.Migrate)
            {
                return System.Windows.Visibility.Visible;
            }
            return System.Windows.Visibility.Collapsed;
        }
    }

    public System.Windows.Visibility IsDisablePreviousVersion
    {
        get
        {
            if (this.model.Migration.MigrationPreference == MigrationPreference.Disable)
            {
                return System.Windows.Visibility.Visible;
            }
            return System.Windows.Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Tests the allocation strategy the same way as the migration group. A strategy other than
    /// DHCP or STATIC leaves both of these collapsed.
    /// </summary>
    public System.Windows.Visibility IsNetworkIPAllocationFromDHCP
    {
        get
        {
            if (this.model.Network.IPAllocationStrategy == IPAllocationStrategy.DHCP)
            {
                return System.Windows.Visibility.Visible;
            }
            return System.Windows.Visibility.Collapsed;
        }
    }

    public System.Windows.Visibility IsNetworkIPAllocationStatic
    {
        get
        {
            if (this.model.Network.IPAllocationStrategy == IPAllocationStrategy.STATIC)
            {
                return System.Windows.Visibility.Visible;
            }
            return System.Windows.Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Runtime type and installed flag give four cases. For example, HYPERV with IsRuntimeInstalled
    /// false collapses this property and makes IsHyperVMissing visible. With a runtime type other
    /// than HYPERV or VIRTUALBOX, none of the four is visible.
    /// </summary>
    public System.Windows.Visibility IsHyperVInstalled
    {
        get
        {
            if (this.model.Appliance.RuntimeType == ApplianceRuntimeType.HYPERV && this.model.Appliance.IsRuntimeInstalled)
            {
                return System.Windows.Visibility.Visible;
            }
            return System.Windows.Visibility.Collapsed;
        }
    }

    public System.Windows.Visibility IsHyperVMissing
    {
        get
        {
            if (this.model.Appliance.RuntimeType == ApplianceRuntimeType.HYPERV && !this.model.Appliance.IsRuntimeInstalled)
            {
                return System.Windows.Visibility.Visible;
            }
            return System.Windows.Visibility.Collapsed;
        }
    }

    public System.Windows.Visibility IsVirtualBoxInstalled
    {
        get
        {
            if (this.model.Appliance.RuntimeType == ApplianceRuntimeType.VIRTUALBOX && this.model.Appliance.IsRuntimeInstalled)
            {
                return System.Windows.Visibility.Visible;
            }
            return System.Windows.Visibility.Collapsed;
        }
    }

    public System.Windows.Visibility IsVirtualBoxMissing
    {
        get
        {
            if (this.model.Appliance.RuntimeType == ApplianceRuntimeType.VIRTUALBOX && !this.model.Appliance.IsRuntimeInstalled)
            {
                return System.Windows.Visibility.Visible;
            }
            return System.Windows.Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The static network strings are passed through from the model unchanged, whatever the
    /// allocation strategy is.
    /// </summary>
    public string StaticIPAddress
    {
        get { return this.model.Network.IpAddress; }
    }

    public string StaticSubnetMask
    {
        get { return this.model.Network.Subnet; }
    }

    public string StaticDefaultGateway
    {
        get { return this.model.Network.Gateway; }
    }

    public string StaticDNS1
    {
        get { return this.model.Network.Dns1; }
    }

    public string StaticDNS2
    {
        get { return this.model.Network.Dns2; }
    }

    /// <summary>
    /// Backward navigation follows the network mode. BRIDGED leads to "bridged_network", and any
    /// other mode leads to "host_only_network".
    /// </summary>
    public override string GetPreviousPage()
    {
        if(this.model.Network.NetworkMode == Dalvitec.OPC.Configuration.NetworkMode.BRIDGED)
        {
            return "bridged_network";
        }
        return "host_only_network";
    }

    public override string GetNextPage()
    {
        return "progress";
    }

    /// <summary>
    /// The dialog appears only when the runtime is missing. Answering No returns false and rejects
    /// the page. Yes, or an installed runtime, returns true.
    /// </summary>
    public override bool Validate()
    {
        if (!this.model.Appliance.IsRuntimeInstalled)
        {
            if(MessageBox.Show("A restart of your computer may be required during setup. This will occur automatically.\nPress Yes to continue, or No to cancel.", "A restart of your computer may be required.", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The base activation runs first. Then every displayed property is re-announced, so bindings
    /// read again any values that earlier pages changed in the shared model.
    /// </summary>
    protected override void OnActivated()
    {
        base.OnActivated();
        OnPropertyChanged(nameof(this.IsHyperVInstalled));
        OnPropertyChanged(nameof(this.IsHyperVMissing));
        OnPropertyChanged(nameof(this.IsVirtualBoxInstalled));
        OnPropertyChanged(nameof(this.IsVirtualBoxMissing));
        OnPropertyChanged(nameof(this.IsNoPreviousVersionInstalled));
        OnPropertyChanged(nameof(this.IsMigratePreviousVersion));
        OnPropertyChanged(nameof(this.IsDisablePreviousVersion));
        OnPropertyChanged(nameof(this.IsNetworkIPAllocationFromDHCP));
        OnPropertyChanged(nameof(this.IsNetworkIPAllocationStatic));
        OnPropertyChanged(nameof(this.StaticIPAddress));
        OnPropertyChanged(nameof(this.StaticSubnetMask));
        OnPropertyChanged(nameof(this.StaticDefaultGateway));
        OnPropertyChanged(nameof(this.StaticDNS1));
        OnPropertyChanged(nameof(this.StaticDNS2));
    }

    bool IWizardPageViewModel.IsActive { get => IsActive; set => IsActive = value; }
}
