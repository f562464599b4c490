using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.Messages;

internal class SetupWizardClosed :
    RequestMessage<string>
{
    /// <summary>
    /// Set once in the constructor and read-only after that.
    /// </summary>
    private readonly WizardCloseResult result;

    public WizardCloseResult Result
    {
        get
        {
            return result;
        }
    }

    public SetupWizardClosed(WizardCloseResult result)
    {
        this.result = result;
    }
}
