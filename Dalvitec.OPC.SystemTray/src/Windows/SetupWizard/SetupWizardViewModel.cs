/*
 * Runs a page-based setup wizard. Pages are kept by name and shown one at a time in a WPF Frame,
 * and the Cancel, Back and Next commands ask the current page whether they may run and where to
 * go. Pages steer the wizard with messenger messages that jump to a named page and record how it
 * will close. Next on a page with no next page broadcasts that recorded result. Frame, Window and
 * StartPage must be set before Start, and each page change refreshes the command states and the
 * page-derived button properties.
 */
using Dalvitec.OPC.SystemTray.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Controls;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Messages;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard
{
    public class SetupWizardViewModel
        : ObservableRecipient,
       IRecipient<UIControlStatusChanged>,
       IRecipient<OutOfBandPageTransitionRequest>,
       IRecipient<FailurePageTransitionRequest>,
       IRecipient<CancelledPageTransitionRequest>,
       IRecipient<RebootRequest>
    {
        /// <summary>
        /// Flag and reason code passed to ExitWindowsEx when a reboot is requested; the call needs
        /// the shutdown privilege, which the RebootRequest handler enables first.
        /// </summary>
        private const uint EWX_REBOOT = 0x00000002;
        private const UInt16 SHTDN_REASON_MINOR_INSTALLATION = 0x2;

        [DllImport("User32.dll")]
        private static extern bool ExitWindowsEx(uint flags, UInt16 reason);

        #region Commands

        private readonly RelayCommand cancelCommand;

        private readonly RelayCommand backwardCommand;

        private readonly RelayCommand forwardCommand;

        #endregion Commands

        /// <summary>
        /// Pages keyed by PageName; Dictionary.Add throws on a duplicate key, so names must be
        /// unique across the constructor list and AddPage.
        /// </summary>
        private readonly Dictionary<string, WizardPage> pages = new();

        #region Backing Fields

        private string cancelButtonText = "Cancel";

        private string backwardButtonText = "< Back";

        private string forwardButtonText = "Next >";

        private WizardPage? currentPage;

        public string? StartPage;

        /// <summary>
        /// Set only by the transition messages; if none arrived before the final Next,
        /// GetValueOrDefault sends the enum's zero value.
        /// </summary>
        private WizardCloseResult? closeResult;

        /// <summary>
        /// Becomes true only when Next is pressed on a page without a next page; until then
        /// OnWindowClosing refuses to let the window close.
        /// </summary>
        private bool wizardClosed;

        private bool rebootTriggered;

        #endregion Backing Fields

        /// <summary>
        /// Page-derived values fall back to defaults while no page is current, e.g. before Start;
        /// being computed, they rely on UpdatePageControls to announce changes.
        /// </summary>
        public Visibility IsWizardBackgroundVisible => currentPage?.WizardBackgroundVisibility ?? Visibility.Visible;

        #region Button Properties

        public ICommand CancelCommand => cancelCommand;

        public string CancelButtonText => cancelButtonText;

        public Visibility CancelButtonVisibility => currentPage?.CancelButtonVisibility ?? Visibility.Visible;

        public ICommand BackwardCommand => backwardCommand;

        public string BackwardButtonText => backwardButtonText;

        public ICommand ForwardCommand => forwardCommand;

        public string ForwardButtonText => currentPage?.ForwardButtonText ?? forwardButtonText;

        #endregion Button Properties

        public Frame? Frame { get; set; }

        public WizardWindow? Window { get; set; }

        public SetupWizardViewModel(IEnumerable<WizardPage> pages)
        {
            cancelCommand = new RelayCommand(OnCancelButtonClicked, CancelButtonCanExecute);
            backwardCommand = new RelayCommand(OnBackwardButtonClicked, BackwardButtonCanExecute);
            forwardCommand = new RelayCommand(OnForwardButtonClicked, ForwardButtonCanExecute);

            // Registers every IRecipient handler now rather than on activation, so page messages
            // arrive as soon as the view model exists.
            Messenger.RegisterAll(this);

            foreach (var page in pages)
            {
                this.pages.Add(page.PageName, page);
            }
        }

        public void AddPage(WizardPage page)
        {
            pages.Add(page.PageName, page);
        }

        public void Start()
        {
            // Throws unless StartPage names a registered page; Frame and Window are used without
            // checks, so the window must have assigned them first.
            if (StartPage == null || pages.ContainsKey(StartPage) == false)
            {
                throw new Exception("Invalid start page");
            }

            currentPage = pages[StartPage];

            Frame!.Navigate(currentPage);

            Window!.Show();
        }

        private void OnCancelButtonClicked()
        {
            if (rebootTriggered)
            {
                return;
            }
            if (MessageBox.Show("Are you sure you want to cancel the Dalvitec Setup Wizard?", "Cancel Dalvitec Setup Wizard", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                currentPage?.Cancel();
            }
        }

        private bool CancelButtonCanExecute()
        {
            return currentPage?.CanCancel ?? true;
        }

        private void OnBackwardButtonClicked()
        {
            ApplyPageTransition(currentPage?.PreviousPage);
        }

        private bool BackwardButtonCanExecute()
        {
            return currentPage?.CanGoBackward ?? false;
        }

        private void OnForwardButtonClicked()
        {
            if (currentPage?.Validate() != true)
            {
                return;
            }

            string? nextPage = currentPage?.NextPage;

            // No next page means the wizard is done: the flag lets the window close and
            // subscribers get the result recorded by earlier transition messages.
            if (nextPage == null)
            {
                wizardClosed = true;
                Messenger.Send(new SetupWizardClosed(closeResult.GetValueOrDefault()));
            }
            else
            {
                ApplyPageTransition(nextPage);
            }
        }

        private bool ForwardButtonCanExecute()
        {
            return currentPage?.CanGoForward ?? false;
        }

        private void ApplyPageTransition(string? page)
        {
            Log.Information("Checking page");

            // Names sent in messages or returned by pages must match a registered PageName
            // exactly, or this throws.
            if (page == null || pages.ContainsKey(page) == false)
            {
                throw new Exception("Page cannot be null or missing from page list");
            }

            Log.Information("Getting desired page");
            currentPage = pages[page];

            Log.Information("Navigating to new page");
            Frame!.Navigate(currentPage);

            Log.Information("Updating page controls");
            UpdatePageControls();
        }

        /// <summary>
        /// Commands re-query CanExecute and the computed properties are re-read from the new page;
        /// the fixed cancel and back texts need no notification.
        /// </summary>
        private void UpdatePageControls()
        {
            cancelCommand.NotifyCanExecuteChanged();
            backwardCommand.NotifyCanExecuteChanged();
            forwardCommand.NotifyCanExecuteChanged();

            OnPropertyChanged(nameof(IsWizardBackgroundVisible));
            OnPropertyChanged(nameof(ForwardButtonText));
            OnPropertyChanged(nameof(CancelButtonVisibility));
        }

        #region Event Handlers

        /// <summary>
        /// The commands only re-evaluate when told, so pages send this when something affecting
        /// their buttons changes.
        /// </summary>
        void IRecipient<UIControlStatusChanged>.Receive(UIControlStatusChanged message)
        {
            UpdatePageControls();
        }

        void IRecipient<OutOfBandPageTransitionRequest>.Receive(OutOfBandPageTransitionRequest message)
        {
            Log.Information("Received out of band request to transition a page");
            // Each transition message overwrites the close result, so the last one before
            // finishing wins.
            closeResult = message.WizardCloseResult;
            ApplyPageTransition(message.PageName);
        }

        void IRecipient<FailurePageTransitionRequest>.Receive(FailurePageTransitionRequest message)
        {
            closeResult = WizardCloseResult.FAILED;
            ApplyPageTransition(message.PageName);
        }

        void IRecipient<CancelledPageTransitionRequest>.Receive(CancelledPageTransitionRequest message)
        {
            closeResult = WizardCloseResult.CANCELLED;
            ApplyPageTransition(message.PageName);
        }

        void IRecipient<RebootRequest>.Receive(RebootRequest message)
        {
            rebootTriggered = true;
            // Writes an empty marker file; only its presence carries information.
            var resumeFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalvitec", "resume");
            File.WriteAllText(resumeFile, string.Empty);
            // Without the privilege no reboot happens; instead the wizard sends itself a
            // transition to reboot_required with a success-with-reboot result, on the UI
            // dispatcher because it navigates the Frame.
            if (ProcessToken.EnablePrivilege("SeShutdownPrivilege") == false)
            {
                Application.Current.Dispatcher.Invoke(() =>
                    Messenger.Send(new OutOfBandPageTransitionRequest("reboot_required", WizardCloseResult.SUCCESS_WITH_REBOOT))
                );
                return;
            }
            ExitWindowsEx(EWX_REBOOT, SHTDN_REASON_MINOR_INSTALLATION);
            Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
        }

        #endregion Event Handlers

        public void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is cancelled until the wizard finishes, turning the close button into the
            // cancel prompt; after a reboot trigger that prompt returns at once.
            if (!wizardClosed)
            {
                e.Cancel = true;
                OnCancelButtonClicked();
            }
        }
    }
}
