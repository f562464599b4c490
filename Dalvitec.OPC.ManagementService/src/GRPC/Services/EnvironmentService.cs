using Dalvitec.OPC.Appliance;
using Dalvitec.OPC.Appliance.Contracts;
using Dalvitec.OPC.Configuration.Options;
using Dalvitec.OPC.GRPC;
using Dalvitec.OPC.ManagementService.ProductDetection.Contracts;
using Grpc.Core;
using Microsoft.Extensions.Options;

namespace Dalvitec.OPC.ManagementService.GRPC.Services;

/// <summary>
/// Tells the setup wizard what it is installing on: the runtime, a previous version, an existing
/// network and machine, free space and virtualisation support.
/// </summary>
public class EnvironmentService : Dalvitec.OPC.GRPC.Environment.EnvironmentBase
{
    /// <summary>
    /// Space the appliance needs where it is stored: 40 GiB.
    /// </summary>
    private const ulong REQUIRED_FREE_SPACE = 40UL * 1024 * 1024 * 1024;

    private readonly IApplianceRuntimeFactory applianceRuntimeFactory;
    private readonly IProductScanner productScanner;
    private readonly IOptionsMonitor<ApplianceOptions> applianceOptions;

    public EnvironmentService(
        IApplianceRuntimeFactory applianceRuntimeFactory,
        IProductScanner productScanner,
        IOptionsMonitor<ApplianceOptions> applianceOptions)
    {
        this.applianceRuntimeFactory = applianceRuntimeFactory;
        this.productScanner = productScanner;
        this.applianceOptions = applianceOptions;
    }

    public override Task<DetectEnvironmentResponse> DetectEnvironment(DetectEnvironmentRequest request, ServerCallContext context)
    {
        var response = new DetectEnvironmentResponse();

        // The configured runtime, or the one this host supports when none is configured.
        IApplianceRuntime runtime;
        try
        {
            runtime = applianceRuntimeFactory.Runtime ?? applianceRuntimeFactory.Detect();
        }
        catch (RuntimeDetectionFailedException)
        {
            response.ApplianceRuntime = ApplianceRuntimeType.Unknown;
            return Task.FromResult(response);
        }

        response.ApplianceRuntime = (ApplianceRuntimeType)runtime.RuntimeType;
        response.IsApplianceRuntimeInstalled = runtime.IsInstalled;

        var previousVersion = productScanner.Scan();
        if (previousVersion != null)
        {
            response.PreviousVersion = new PreviousVersion { BuildNumber = previousVersion.BuildNumber };
            foreach (var issue in previousVersion.PreMigrationIssues)
            {
                response.PreviousVersion.PreMigrationIssue.Add(new PreMigrationIssue { Message = issue.Message, Required = issue.Required });
            }
        }

        if (runtime.IsInstalled)
        {
            // The host-only network's interface, which the wizard leaves out of its route clash check.
            if (runtime.GetNetwork(Dalvitec.OPC.Configuration.NetworkMode.HOST_ONLY).InterfaceIndex is uint interfaceIndex)
            {
                response.ExistingNetworkInterfaceIndex = interfaceIndex;
            }
            response.ExistingApplianceDetected = runtime.MachineExists(applianceOptions.CurrentValue.Name);
        }

        var storageRoot = Path.GetPathRoot(Path.GetFullPath(runtime.ApplianceImportPath))!;
        response.AvailableFreeSpace = (ulong)new DriveInfo(storageRoot).AvailableFreeSpace;
        response.FreeSpaceRequired = REQUIRED_FREE_SPACE;
        response.IsInsufficientFreeSpaceAvailable = response.AvailableFreeSpace < REQUIRED_FREE_SPACE;
        response.IsVirtualisationEnabled = runtime.IsVirtualisationEnabled;

        return Task.FromResult(response);
    }
}
