using WixToolset.Mba.Core;

namespace Dalvitec.OPC.Bundle.Bootstrapper.Models;

/// <summary>
/// Whether this bundle is registered on the machine.
/// </summary>
public enum InstallationState
{
    Absent,
    Instealled
}

/// <summary>
/// How this bundle relates to one already installed: none, newer (upgrading) or older
/// (downgrading).
/// </summary>
public enum UpgradeState
{
    Nether,
    Upgrading,
    Downgrading
}

/// <summary>
/// What detection found, and the action asked for, shared by the windows and pages of one run.
/// </summary>
public class InstallDetectionResult
{
    public InstallationState InstallationState { get; set; }

    public UpgradeState UpgradeState { get; set; }

    public LaunchAction LaunchAction { get; set; }
}
