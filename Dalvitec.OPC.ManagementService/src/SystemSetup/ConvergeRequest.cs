using Dalvitec.OPC.Configuration;

namespace Dalvitec.OPC.ManagementService.SystemSetup;

/// <summary>
/// What a system setup is asked to reach; saved in state.xml across a reboot, so it keeps to
/// public settable properties.
/// </summary>
public class ConvergeRequest
{
    public ConfigurationType ConfigurationType { get; set; }
    public MigrationPreference MigrationPreference { get; set; }
    public string ApplianceName { get; set; } = string.Empty;
    public string ApplianceAPISecret { get; set; } = string.Empty;
    public string SecureAccessHost { get; set; } = string.Empty;
    public NetworkMode NetworkMode { get; set; }
    public IPAllocationStrategy IPv4AllocationStrategy { get; set; }
    public string IPv4NetworkAddress { get; set; } = string.Empty;
    public string IPv4Address { get; set; } = string.Empty;
    public string IPv4Subnet { get; set; } = string.Empty;
    public string IPv4Gateway { get; set; } = string.Empty;
    public string IPv4DNS1 { get; set; } = string.Empty;
    public string IPv4DNS2 { get; set; } = string.Empty;

    /// <summary>
    /// Set by GenerateUserDataISO: the cloud-init disc made for this setup.
    /// </summary>
    public string? UserDataPath { get; set; }

    /// <summary>
    /// Set by ImportApplianceFile: where the machine was imported.
    /// </summary>
    public string? ApplianceImportPath { get; set; }
}
