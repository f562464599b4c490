namespace Dalvitec.OPC.ManagementService.Appliance;

/// <summary>
/// The overall state of the OPC that we're interested in.
/// </summary>
public enum OPCState
{
    /// <summary>
    /// The checker maps any unrecognised controller status to UNKNOWN.
    /// </summary>
    UNKNOWN,
    /// <summary>
    /// Nothing in the checker ever assigns UNAVAILABLE.
    /// </summary>
    UNAVAILABLE,

    /// <summary>
    /// OPC Appliance and Controller available, with one or more problems.
    /// </summary>
    AVAILABLE_ERROR,

    /// <summary>
    /// OPC Appliance and Controller available, with one or more warnings.
    /// </summary>
    AVAILABLE_WARNING,

    /// <summary>
    /// OPC Appliance and Controller available, zero problems.
    /// </summary>
    AVAILABLE_OK
}
