/*
 * Drives the install wizard window. It holds the injected pages keyed by their concrete type,
 * tracks which page is shown, and exposes commands, button texts and visibilities that reflect
 * that current page. Forward, back and cancel clicks ask the current page where to go.
 * TransitionPage then swaps the page in the frame and raises change notifications so bound buttons
 * re-read their state. InitFramePage must run once with StartPage set before any command fires,
 * because every can-execute check reads the current page.
 */
using Dalvitec.OPC.Bundle.Bootstrapper.Windows.InstallWizard.Constants;
using Dalvitec.OPC.Bundle.Bootstrapper.Windows.InstallWizard.Contracts;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Dalvitec.OPC.Bundle.Bootstrapper.Windows.InstallWizard.Messages;

namespace Dalvitec.OPC.Bundle.Bootstrapper.Windows.InstallWizard
{
    public class InstallWizardViewModel : ObservableRecipient
    {
        private readonly RelayCommand<Frame> cancelCommand;
        private readonly RelayCommand<Frame> backwardCommand;
        private readonly RelayCommand<Frame> forwardCommand;
        private readonly ImageSource uacShieldIcon;
        /// <summary>
        /// Keyed by each page's runtime type, so there is at most one page per type. StartPage,
        /// CancellationPage and the pages' own navigation properties are looked up here.
        /// </summary>
        private readonly IDictionary<Type, IWizardPage> wizardPages;
        private IWizardPage currentPage;
        /// <summary>
        /// Set once the user confirms cancelling and never cleared in this class, so the cancel
        /// button stays disabled from then on.
        /// </summary>
        private bool isCancelling;

        public InstallWizardViewModel(Bootstrapper bootstrapper, Dispatcher bootstrapperDispatcher, IEnumerable<IWizardPage> wizardPages)
        {
            this.Bootstrapper = bootstrapper;
            this.BootstrapperDispatcher = bootstrapperDispatcher;

            this.wizardPages = new Dictionary<Type, IWizardPage>();
            foreach (var page in wizardPages)
            {
                // Dictionary.Add throws ArgumentException if two injected pages share a runtime
                // type.
                this.wizardPages.Add(page.GetType(), page);
            }

            this.cancelCommand = new RelayCommand<Frame>(OnCancelButtonClicked, CancelButtonCanExecute);
            this.backwardCommand = new RelayCommand<Frame>(OnBackwardButtonClicked, BackwardButtonCanExecute);
            this.forwardCommand = new RelayCommand<Frame>(OnForwardButtonClicked, ForwardButtonCanExecute);

            this.uacShieldIcon = UAC.GetUACShieldIcon();
        }

        public nint WindowHandle { get; set; }
        public bool IsCancelled { get; internal set; }
        public Type StartPage { get; set; }
        public Type CancellationPage { get; set; }
        public Type FailurePage { get; set; }
        public Bootstrapper Bootstrapper { get; private set; }
        public Dispatcher BootstrapperDispatcher { get; private set; }
        /// <summary>
        /// Prefixes the bundle's WixBundleVersion variable, so 1.4.2 becomes v1.4.2.
        /// </summary>
        public string Version => "v" + this.Bootstrapper.Engine.GetVariableString("WixBundleVersion");

        /// <summary>
        /// Title text/logo in the window is shown or collapsed through this.
        /// </summary>
        public Visibility WizardBackgroundVisibility => this.currentPage?.WizardBackgroundVisibility ?? Visibility.Visible;

        public ImageSource UACShield => this.uacShieldIcon;
        public Visibility UACShieldVisibility => this.currentPage?.UACShieldVisibility ?? Visibility.Collapsed;

        public ICommand CancelCommand => this.cancelCommand;
        public string CancelButtonText => this.currentPage?.CancelButtonText;
        public Visibility CancelButtonVisibility => this.currentPage?.CancelButtonVisibility ?? Visibility.Visible;

        public ICommand BackwardCommand => this.backwardCommand;
        public string BackwardButtonText => this.currentPage?.BackButtonText;

        public ICommand ForwardCommand => this.forwardCommand;
        public string ForwardButtonText => this.currentPage?.ForwardButtonText;

        public void InitFramePage(Frame pageFrame)
        {
            // Only the first call navigates; later calls leave the current page alone, so
            // reloading the frame does not reset the wizard. StartPage must be a key in the page
            // map, or the indexer throws KeyNotFoundException.
            if (this.currentPage == null)
            {
                this.currentPage = wizardPages[this.StartPage];
                // Each page receives the window handle as it becomes current, so WindowHandle must
                // be set beforehand.
                this.currentPage.WindowHandle = this.WindowHandle;
                pageFrame.Navigate(this.currentPage);
            }
        }

        public void TransitionPage(Frame pageFrame, Type destinationPageType)
        {
            if (destinationPageType == null)
            {
                Log.Error("Cannot transition to non-existent page");
                throw new Exception("Cannot transition to non-existent page");
            }

            if (!this.wizardPages.ContainsKey(destinationPageType))
            {
                Log.Error("Attempting to transition to non-existent page: " + destinationPageType.FullName);
                throw new Exception("Cannot transition to non-existent page");
            }

            // Unlike the two guards above, failures while navigating are logged and swallowed
            // rather than thrown to the caller.
            try
            {
                Log.Information("Triggering navigation to new page using frame.");

                this.currentPage = this.wizardPages[destinationPageType];
                this.currentPage.WindowHandle = this.WindowHandle;
                pageFrame.Navigate(this.currentPage);

                this.UpdatePageControls();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception occurred when transitioning to new page using the bootstrapper dispatcher.");
            }

            // This check runs after the try block, so reaching the cancellation page marks the
            // wizard cancelled even if navigation raised an exception.
            if (destinationPageType == this.CancellationPage)
            {
                this.IsCancelled = true;
            }
        }

        /// <summary>
        /// Used by the messaging subsystem for out-of-context asynchronous notifications from the bootstrapper.
        /// Example: Bootstrapper signals that something has happened that needs a control state change that is not suitable to directly refer to.
        /// </summary>
        public void UpdatePageControls()
        {
            // Re-evaluating each command's can-execute enables or disables the buttons for the new
            // page. The property notifications make bindings re-read texts and visibilities from
            // it.
            this.cancelCommand.NotifyCanExecuteChanged();
            this.backwardCommand.NotifyCanExecuteChanged();
            this.forwardCommand.NotifyCanExecuteChanged();
            this.OnPropertyChanged(nameof(this.WizardBackgroundVisibility));
            this.OnPropertyChanged(nameof(this.ForwardButtonText));
            this.OnPropertyChanged(nameof(this.BackwardButtonText));
            this.OnPropertyChanged(nameof(this.CancelButtonText));
            this.OnPropertyChanged(nameof(this.CancelButtonVisibility));
            this.OnPropertyChanged(nameof(this.UACShieldVisibility));
        }

        public void Cancel()
        {
            // Only a Yes answer cancels; No is the preselected default.
            if (MessageBox.Show("Are you sure you want to cancel the installation?", "Cancel installation?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                // The flag is set before refreshing controls, so the cancel button is disabled
                // while the page carries out its own cancellation.
                this.isCancelling = true;

                this.UpdatePageControls();

                this.currentPage.Cancel();
            }
        }

        private void OnCancelButtonClicked(Frame pageFrame)
        {
            this.Cancel();
        }

        private bool CancelButtonCanExecute(Frame pageFrame)
        {
            return !this.isCancelling && this.currentPage.CanCancel;
        }

        private void OnBackwardButtonClicked(Frame pageFrame)
        {
            var destinationPageType = this.currentPage.PreviousPage;
            this.TransitionPage(pageFrame, destinationPageType);
        }

        private bool BackwardButtonCanExecute(Frame pageFrame)
        {
            // Going back needs both a known previous page and the page's own consent.
            return this.currentPage.PreviousPage != null && this.currentPage.CanGoBackward;
        }

        private void OnForwardButtonClicked(Frame pageFrame)
        {
            // Forward runs before NextPage is read, so the page can act on the click and choose
            // its successor. A null successor ends the wizard by shutting down the bootstrapper
            // dispatcher's loop.
            this.currentPage.Forward();

            var destinationPageType = this.currentPage.NextPage;
            if (destinationPageType != null)
            {
                this.TransitionPage(pageFrame, destinationPageType);
            }
            else
            {            
               this.BootstrapperDispatcher.InvokeShutdown();
            }
        }

        private bool ForwardButtonCanExecute(Frame pageFrame)
        {
            return this.currentPage.CanGoForward;
        }
    }
}
