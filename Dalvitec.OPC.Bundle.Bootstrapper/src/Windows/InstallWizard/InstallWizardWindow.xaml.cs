/*
 * Hosts the install wizard: binds the window to the wizard view model and passes the page types
 * and close requests through to it. It also receives page-transition and control-refresh messages
 * from the shared weak-reference messenger. Senders may run on other threads, so each message is
 * run on the bootstrapper dispatcher before the view model changes the current page or refreshes
 * the buttons. Closing the window is intercepted, so a close before cancellation runs the view
 * model's cancellation flow instead.
 */
using Dalvitec.OPC.Bundle.Bootstrapper.Windows.InstallWizard.Messages;
using Dalvitec.OPC.Bundle.Bootstrapper.Windows.InstallWizard.Pages;
using Serilog;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Dalvitec.OPC.Bundle.Bootstrapper.Windows.InstallWizard
{
  /// <summary>
  /// Interaction logic for InstallWizardWindow.xaml
  /// </summary>
  public partial class InstallWizardWindow : Window, CommunityToolkit.Mvvm.Messaging.IRecipient<OutOfBandPageTransitionRequest>, CommunityToolkit.Mvvm.Messaging.IRecipient<WizardControlUpdateRequest>
  {
    public InstallWizardWindow(InstallWizardViewModel viewModel, System.Windows.Threading.Dispatcher bootstrapperDispatcher)
    {
      // EnsureHandle creates the native window handle before the window is shown, so the view
      // model has a usable handle from construction onward.
      viewModel.WindowHandle = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();

      InitializeComponent();
      DataContext = viewModel;
      BootstrapperDispatcher = bootstrapperDispatcher;
      Closing += OnClosing;
      IsVisibleChanged += OnIsVisibleChanged;

      // Register for messages
      Messenger = CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default;
      // RegisterAll subscribes this window for both message types it implements; the default
      // messenger holds only weak references, so the registration does not keep the window alive.
      Messenger.RegisterAll(this);
    }

    //
    // Public API
    //

    public System.Windows.Threading.Dispatcher BootstrapperDispatcher { get; private set; }

    /// <summary>
    /// This and the two page properties below store nothing here; they cast DataContext, so they
    /// throw if it is ever replaced by something other than the constructor's view model.
    /// </summary>
    public Type StartPage
    {
      get { return ((InstallWizardViewModel)DataContext).StartPage; }
      set { ((InstallWizardViewModel)DataContext).StartPage = value; }
    }

    public Type CancellationPage
    {
      get { return ((InstallWizardViewModel)DataContext).CancellationPage; }
      set { ((InstallWizardViewModel)DataContext).CancellationPage = value; }
    }

    public Type FailurePage
    {
      get { return ((InstallWizardViewModel)DataContext).FailurePage; }
      set { ((InstallWizardViewModel)DataContext).FailurePage = value; }
    }

    //
    // Message implementations
    //

    CommunityToolkit.Mvvm.Messaging.IMessenger Messenger { get; }

    /// <summary>
    /// Invoke blocks the sender until the transition has run, and the transition starts from
    /// whichever page the frame currently shows.
    /// </summary>
    public void Receive(OutOfBandPageTransitionRequest message)
    {
      BootstrapperDispatcher.Invoke(new System.Action(() =>
      {
        Log.Information("Transition to page {0}", message.DestinationPage.ToString());
        ((InstallWizardViewModel)DataContext).TransitionPage(CurrentWizardPage, message.DestinationPage);
      }));
    }

    /// <summary>
    /// Like the transition handler, this runs synchronously on the bootstrapper dispatcher so
    /// control state is only touched on that thread.
    /// </summary>
    public void Receive(WizardControlUpdateRequest message)
    {
      BootstrapperDispatcher.Invoke(new System.Action(() =>
      {
        ((InstallWizardViewModel)DataContext).UpdatePageControls();
      }));
    }

    //
    // Event handlers
    //

    void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      ((InstallWizardViewModel)DataContext).InitFramePage(CurrentWizardPage);
    }

    void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      // if the installer is still running a close done via ALT+F4 will fail, so
      // we need to check if the user initiated the cancel. Otherwise, we should
      // cancel the close and tell the viewmodel to use it's cancellation flow
      if (!((InstallWizardViewModel)DataContext).IsCancelled)
      {
        // Once the view model reports IsCancelled, a later close is let through unchanged.
        e.Cancel = true;
        ((InstallWizardViewModel)DataContext).Cancel();
      }
    }
  }
}
