namespace Dalvitec.OPC.ManagementService.SystemSetup;

/// <summary>
/// A setup stopped for a reboot: its request and the full type names of its pending and
/// completed actions, written to state.xml.
/// </summary>
public class SetupState
{
    public ConvergeRequest ConvergeRequest { get; set; } = new();
    public List<string> PendingActions { get; set; } = new();
    public List<string> CompletedActions { get; set; } = new();
}
