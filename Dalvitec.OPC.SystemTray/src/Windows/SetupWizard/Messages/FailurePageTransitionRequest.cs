/*
 * Requests an out-of-band switch to the "failure" page, optionally carrying an error text in
 * Message, which the parameterless constructor leaves unset.
 */
namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.Messages;

internal class FailurePageTransitionRequest :
    OutOfBandPageTransitionRequest
{
    public FailurePageTransitionRequest()
        : base("failure", null)
    {
    }

    public FailurePageTransitionRequest(string errorMessage)
        : base("failure", null)
    {
        Message = errorMessage;
    }

    public string Message { get; }
}
