/*
 * Wizard pages are WPF Pages that forward every IWizardPage member to the view model held as their
 * DataContext. The wizard can therefore query and drive any page through the interface while
 * page-specific behaviour lives in the view model. Each concrete page only pairs its XAML, loaded
 * by InitializeComponent, with its view model type, which the container injects.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Dalvitec.OPC.Bundle.Bootstrapper.Windows.InstallWizard.Contracts;
using Dalvitec.OPC.Bundle.Bootstrapper.Windows.InstallWizard.ViewModels;

namespace Dalvitec.OPC.Bundle.Bootstrapper.Windows.InstallWizard.Pages;

/// <summary>
/// A wizard page whose view model answers for it; the view model is active while the page is
/// shown.
/// </summary>
public abstract class WizardPage : Page, IWizardPage
{
    protected WizardPage(BaseViewModel viewModel)
    {
        DataContext = viewModel;
        // e.NewValue is the boxed new IsVisible value, so a view model is active exactly while its
        // page is visible.
        IsVisibleChanged += (_, e) => ViewModel.IsActive = (bool)e.NewValue;
    }

    /// <summary>
    /// DataContext is read on every access, so replacing it redirects every member; a DataContext
    /// that isn't a BaseViewModel makes the cast throw.
    /// </summary>
    private BaseViewModel ViewModel => (BaseViewModel)DataContext;

    /// <summary>
    /// The page keeps no handle of its own and passes it straight to the view model.
    /// </summary>
    public IntPtr WindowHandle { set => ViewModel.WindowHandle = value; }
    public Visibility WizardBackgroundVisibility => ViewModel.WizardBackgroundVisibility;
    public Visibility UACShieldVisibility => ViewModel.UACShieldVisibility;
    public bool CanCancel => ViewModel.CanCancel;
    public string CancelButtonText => ViewModel.CancelButtonText;
    public Visibility CancelButtonVisibility => ViewModel.CancelButtonVisibility;
    public bool CanGoBackward => ViewModel.CanGoBackward;
    public string BackButtonText => ViewModel.BackButtonText;
    public bool CanGoForward => ViewModel.CanGoForward;
    public string ForwardButtonText => ViewModel.ForwardButtonText;
    public Type PreviousPage => ViewModel.PreviousPage;
    public Type NextPage => ViewModel.NextPage;
    public void Forward() => ViewModel.Forward();
    public void Cancel() => ViewModel.Cancel();
}

public partial class ProgressPage : WizardPage
{
    /// <summary>
    /// The view model comes from the container, and since it is registered transient, each page
    /// instance gets its own.
    /// </summary>
    public ProgressPage(ProgressViewModel viewModel) : base(viewModel) => InitializeComponent();
}

public partial class FinishedPage : WizardPage
{
    public FinishedPage(FinishedViewModel viewModel) : base(viewModel) => InitializeComponent();
}

public partial class FailedPage : WizardPage
{
    public FailedPage(FailedViewModel viewModel) : base(viewModel) => InitializeComponent();
}

public partial class CancelledPage : WizardPage
{
    public CancelledPage(CancelledViewModel viewModel) : base(viewModel) => InitializeComponent();
}
