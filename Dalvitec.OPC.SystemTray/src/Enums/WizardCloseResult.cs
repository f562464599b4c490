namespace Dalvitec.OPC.SystemTray.Enums;

/// <summary>
/// How the setup wizard ended.
/// </summary>
public enum WizardCloseResult
{
    CANCELLED,
    FAILED,
    SUCCESS,
    SUCCESS_WITH_REBOOT
}
