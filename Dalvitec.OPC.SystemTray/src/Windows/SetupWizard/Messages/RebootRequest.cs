/*
 * A request message with no data beyond its type and its string response.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.Messages;

public class RebootRequest :
    RequestMessage<string>
{
    public RebootRequest()
    {
    }
}
