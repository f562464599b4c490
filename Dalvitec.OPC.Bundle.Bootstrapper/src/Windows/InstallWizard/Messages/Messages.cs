using System;

namespace Dalvitec.OPC.Bundle.Bootstrapper.Windows.InstallWizard.Messages;

/// <summary>
/// Asks the wizard window to show the page of the given type.
/// </summary>
public class OutOfBandPageTransitionRequest
{
    public OutOfBandPageTransitionRequest(Type destinationPage)
    {
        DestinationPage = destinationPage;
    }

    public Type DestinationPage { get; }
}

/// <summary>
/// Asks the wizard window to refresh its buttons from the current page.
/// </summary>
public class WizardControlUpdateRequest { }
