/*
 * Supplies the default page behaviour shared by the wizard's page view models: every action
 * allowed, no previous or next page, validation over all properties, and cancellation that asks
 * the wizard for its cancelled page. Each page holds the shared OptionsRoot, so all edits land in
 * one configuration model.
 */
using CommunityToolkit.Mvvm.Messaging;
using Dalvitec.OPC.SystemTray.ComponentModel;
using Dalvitec.OPC.SystemTray.Models;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Contracts;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Messages;
using Microsoft.Extensions.Options;
using System.Windows;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels
{
    internal abstract class BaseViewModel
        : ObservableRecipientValidator,
        IWizardPageViewModel
    {
        protected OptionsRoot model;

        public BaseViewModel(OptionsRoot configurationRoot)
        {
            this.model = configurationRoot;
        }

        public virtual bool CanCancel()
        {
            return true;
        }

        public virtual void Cancel()
        {
            // Sent through the UI dispatcher; the wizard view model records a cancelled result and
            // navigates.
            Application.Current.Dispatcher?.Invoke(() =>
            {
                Messenger.Send(new CancelledPageTransitionRequest());
            });
        }

        public virtual bool Validate()
        {
            ValidateAllProperties();

            return !HasErrors;
        }

        public virtual bool CanGoForward()
        {
            return true;
        }

        public virtual bool CanGoBackward()
        {
            return true;
        }

        public virtual string? GetPreviousPage()
        {
            return null;
        }

        public virtual string? GetNextPage()
        {
            return null;
        }

        bool IWizardPageViewModel.IsActive { get => IsActive; set => IsActive = value; }
    }
}
