using System;
using System.Windows;

namespace Dalvitec.OPC.Bundle.Bootstrapper.Windows.InstallWizard.Contracts;

/// <summary>
/// A page of the install wizard as the wizard's view model drives it; pages are found by type.
/// </summary>
public interface IWizardPage
{
    IntPtr WindowHandle { set; }
    Visibility WizardBackgroundVisibility { get; }
    Visibility UACShieldVisibility { get; }
    bool CanCancel { get; }
    string CancelButtonText { get; }
    Visibility CancelButtonVisibility { get; }
    bool CanGoBackward { get; }
    string BackButtonText { get; }
    bool CanGoForward { get; }
    string ForwardButtonText { get; }
    Type PreviousPage { get; }
    Type NextPage { get; }
    void Forward();
    void Cancel();
}
