namespace Dalvitec.OPC.ManagementService.SystemSetup;

/// <summary>
/// Selects between rebuilding everything and changing only the configuration of existing machines.
/// </summary>
public enum ConfigurationType
{
    /// <summary>
    /// When converging a fresh install from the ground up along with all of its constituent parts.
    /// </summary>
    FULL_INSTALL,

    /// <summary>
    /// When making configuration changes to existing machines but not rebuilding from the ground up.
    /// </summary>
    RECONFIGURE_ONLY
}
