using Dalvitec.OPC.Appliance.Contracts;
using Dalvitec.OPC.Configuration;
using Dalvitec.OPC.Configuration.Options;
using Dalvitec.OPC.ManagementService.ProductDetection;
using Dalvitec.OPC.ManagementService.ProductDetection.Contracts;

namespace Dalvitec.OPC.ManagementService.SystemSetup;

/// <summary>
/// What the actions of one setup share: the request, the runtime, the machine they work on and
/// what they learn on the way.
/// </summary>
public class SetupContext
{
    private readonly Lazy<DetectedProduct?> previousVersion;

    public SetupContext(ConvergeRequest convergeRequest, IApplianceRuntime applianceRuntime, IProductScanner productScanner)
    {
        ConvergeRequest = convergeRequest;
        ApplianceRuntime = applianceRuntime;
        // Scanned only when an action asks, as only the migration actions do.
        previousVersion = new Lazy<DetectedProduct?>(productScanner.Scan);
        MigrationBackupPath = Path.Combine(App.AppDataPath, "migration-backup.zip");
    }

    public ConvergeRequest ConvergeRequest { get; }

    public IApplianceRuntime ApplianceRuntime { get; }

    public IApplianceMachine? ApplianceMachine { get; set; }

    public DetectedProduct? PreviousVersion => previousVersion.Value;

    public string MigrationBackupPath { get; }

    /// <summary>
    /// The appliance's address once it reported ready.
    /// </summary>
    public string IPAddress { get; set; } = string.Empty;

    public bool RequiresReboot { get; private set; }

    /// <summary>
    /// Stops the setup after the current action; the thread saves the state for ResumeConverge.
    /// </summary>
    public void SaveStateAndFlagForReboot()
    {
        RequiresReboot = true;
    }

    /// <summary>
    /// The configuration that a completed setup saves. The configured appliance, where given,
    /// keeps its name, and its paths where this run made none.
    /// </summary>
    public OptionsRoot ToOptionsRoot(ApplianceOptions? configured = null)
    {
        return new OptionsRoot(
            new ApplicationOptions { InitialSetupCompleted = true },
            new ApplianceOptions
            {
                RuntimeType = ApplianceRuntime.RuntimeType,
                Name = configured?.Name ?? ConvergeRequest.ApplianceName,
                Secret = ConvergeRequest.ApplianceAPISecret,
                VMPath = ConvergeRequest.ApplianceImportPath ?? configured?.VMPath ?? string.Empty,
                UserDataPath = ConvergeRequest.UserDataPath ?? configured?.UserDataPath ?? string.Empty,
            },
            new NetworkOptions
            {
                NetworkMode = ConvergeRequest.NetworkMode,
                IPAllocationStrategy = ConvergeRequest.IPv4AllocationStrategy,
                NetworkAddress = ConvergeRequest.IPv4NetworkAddress,
                IPAddress = ConvergeRequest.IPv4Address,
                Subnet = ConvergeRequest.IPv4Subnet,
                Gateway = ConvergeRequest.IPv4Gateway,
                DNS1 = ConvergeRequest.IPv4DNS1,
                DNS2 = ConvergeRequest.IPv4DNS2,
            });
    }
}
