/*
 * Contract for a virtualisation runtime. It reports whether it is installed and whether
 * virtualisation is enabled, gives the paths and URL for downloading, decompressing and importing
 * the appliance, finds or imports machines by name, installs itself with cancellation and progress
 * callbacks, and returns networks by mode.
 */
using Dalvitec.OPC.Appliance.Models;
using Dalvitec.OPC.Configuration;

namespace Dalvitec.OPC.Appliance.Contracts;

public interface IApplianceRuntime
{
    ApplianceRuntimeType RuntimeType { get; }
    IApplianceMachine? DefaultMachine { get; }

    bool IsInstalled { get; }
    bool IsVirtualisationEnabled { get; }

    bool ShouldCleanupDecompressionPath { get; }
    string ApplianceDownloadUrl { get; }
    string ApplianceLocalFilePath { get; }
    string ApplianceDecompressionPath { get; }
    string ApplianceImportPath { get; }

    bool ApplianceRequiresDecompression { get; }

    bool MachineExists(string machineName);
    IApplianceMachine? Find(string machineName);

    IApplianceMachine? Import(string machineName, string decompressionDataPath, string importDataPath);

    RuntimeInstallResult Install(CancellationTokenSource cts, RuntimeInstallProgressHandler progressHandler);

    IApplianceRuntimeNetwork GetNetwork(NetworkMode networkMode);

    /// <summary>
    /// Progress defaults to -1 when a caller passes only a message.
    /// </summary>
    public delegate void RuntimeInstallProgressHandler(string message, float progress = -1);
}
