using Dalvitec.OPC.SystemTray.Enums;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.Messages;

// Messages can be sent to the Wizard by ViewModels for Pages.
// These request that the Wizard display a Page that is not
// natively part of the Manifest.  This allows for graceful
// deviations from the normal page-flow (a la Cancelled, Failure,
// etc.)

// This object is intended to be extended in order to create
// unit-specific requests.

internal class OutOfBandPageTransitionRequest :
    RequestMessage<string>
{
    /// <summary>
    /// The page named here need not appear in the normal page order.
    /// </summary>
    public OutOfBandPageTransitionRequest(
        string pageName,
        WizardCloseResult? wizardCloseResult = null)
    {
        PageName = pageName;
        // Null when the request carries no close result.
        WizardCloseResult = wizardCloseResult;
    }

    public string PageName { get; }
    public WizardCloseResult? WizardCloseResult { get; }
}
