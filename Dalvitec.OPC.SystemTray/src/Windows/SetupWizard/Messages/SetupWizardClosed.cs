/*
 * Carries a WizardCloseResult set once in the constructor and exposed read-only through Result,
 * alongside the string Response slot inherited from RequestMessage.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using Dalvitec.OPC.SystemTray.Enums;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.Messages;

public class SetupWizardClosed :
    RequestMessage<string>
{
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
