/*
 * Base page for the setup wizard. Navigation, cancellation and validation are delegated to the
 * IWizardPageViewModel held as DataContext. The page's visibility is mirrored into the view
 * model's IsActive. Subclasses must supply PageName and may override the appearance properties,
 * which return null by default.
 */
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Contracts;
using Dalvitec.OPC.SystemTray.Windows.Settings;
using System.Windows;
using System.Windows.Controls;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.Controls;
public abstract class WizardPage : Page
{
    public abstract string PageName { get; }

    /// <summary>
    /// DataContext must remain an IWizardPageViewModel; every delegating member casts it and would
    /// throw otherwise.
    /// </summary>
    public WizardPage(IWizardPageViewModel viewModel)
    {
        DataContext = viewModel;
        IsVisibleChanged += OnVisibilityChanged;
    }

    public virtual string? ForwardButtonText => null;

    public virtual Visibility? WizardBackgroundVisibility => null;

    public virtual Visibility? CancelButtonVisibility => null;

    public virtual bool CanCancel => ((IWizardPageViewModel)DataContext).CanCancel();

    public virtual bool CanGoForward => ((IWizardPageViewModel)DataContext).CanGoForward();

    public virtual bool CanGoBackward => ((IWizardPageViewModel)DataContext).CanGoBackward();

    public virtual string? PreviousPage => ((IWizardPageViewModel)DataContext).GetPreviousPage();

    public virtual string? NextPage => ((IWizardPageViewModel)DataContext).GetNextPage();

    public virtual void Cancel() => ((IWizardPageViewModel)DataContext).Cancel();

    public virtual bool Validate() => ((IWizardPageViewModel)DataContext).Validate();

    /// <summary>
    /// NewValue is the new IsVisible flag, so the view model is active while the page is shown and
    /// inactive once it is hidden.
    /// </summary>
    private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) => ((IWizardPageViewModel)DataContext).IsActive = (bool)e.NewValue;
}
