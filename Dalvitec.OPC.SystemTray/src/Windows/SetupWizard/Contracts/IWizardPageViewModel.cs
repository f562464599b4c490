namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.Contracts;

/// <summary>
/// What a wizard page asks of its view model: navigation, validation and cancelling. IsActive is
/// true while the page is shown.
/// </summary>
public interface IWizardPageViewModel
{
    bool IsActive { get; set; }

    bool CanCancel();

    void Cancel();

    bool Validate();

    bool CanGoForward();

    bool CanGoBackward();

    string? GetPreviousPage();

    string? GetNextPage();
}
