/*
 * Requests an out-of-band switch to the page named "cancelled", with no close result.
 */
namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.Messages;

internal class CancelledPageTransitionRequest :
    OutOfBandPageTransitionRequest
{
    public CancelledPageTransitionRequest()
        : base("cancelled", null)
    {
    }
}
