/*
 * On activation, checks whether this machine can host the appliance, unless a previous build
 * number is already in the model, in which case it moves straight on to welcome. The check runs on
 * a BackgroundWorker that calls the local gRPC environment service over mutually authenticated
 * TLS. It copies runtime, migration and network findings into the shared model and records at most
 * one blocking issue. The completion handler then requests either the failure page with that
 * issue's message or the welcome page, and does nothing once the user has cancelled.
 */
using CommunityToolkit.Mvvm.Messaging;
using Dalvitec.OPC.GRPC;
using Dalvitec.OPC.SystemTray.Models;
using static Dalvitec.OPC.SystemTray.Models.MigrationOptions;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Contracts;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Messages;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels.Contracts;
using Grpc.Net.Client;
using Microsoft.Extensions.Options;
using Serilog;
using System;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using static Dalvitec.OPC.GRPC.Environment;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels
{
    internal class EnvironmentDetectionViewModel
        : BaseViewModel,
        IEnvironmentDetectionViewModel
    {
        private readonly BackgroundWorker backgroundWorker;
        private readonly ApplianceOptions applianceOptions;
        /// <summary>
        /// Written on the worker thread and read in the completion handler; each check returns as
        /// soon as it fails, so only the first issue found is kept.
        /// </summary>
        private bool environmentIssueDetected = false;
        private string? environmentIssueMessage = null;

        /// <summary>
        /// Set before the cancellation message is sent; the worker keeps running, so a detection
        /// finishing later must not navigate away from the cancelled page.
        /// </summary>
        private bool isCancelled = false;

        public EnvironmentDetectionViewModel(OptionsRoot configurationRoot, IOptions<ApplianceOptions> applianceOptions)
            : base(configurationRoot)
        {
            this.applianceOptions = applianceOptions.Value;

            backgroundWorker = new();
            backgroundWorker.DoWork += OnDoWork;
            backgroundWorker.RunWorkerCompleted += OnRunWorkerCompleted;
        }

        bool IWizardPageViewModel.IsActive { get => IsActive; set => IsActive = value; }

        public override void Cancel()
        {
            isCancelled = true;
            base.Cancel();
        }

        public override bool CanGoBackward()
        {
            return false;
        }

        public override bool CanGoForward()
        {
            return false;
        }

        public override string? GetNextPage()
        {
            return "welcome";
        }

        protected override void OnActivated()
        {
            base.OnActivated();

            // OnDoWork is what stores this number when an earlier product is found; when it is
            // present, detection is skipped.
            if (model.Migration.PreviousBuildNumber.HasValue == false)
            {
                backgroundWorker.RunWorkerAsync();
            }
            else
            {
                Messenger.Send(new OutOfBandPageTransitionRequest(GetNextPage() ?? "welcome"));
            }
        }

        private void OnDoWork(object? sender, DoWorkEventArgs e)
        {
            try
            {
                Log.Information("Detecting runtime");
                var certPath = Path.Combine(App.Current.AppDataPath, "client.pfx");
                var httpHandler = new HttpClientHandler();
                // Mutual TLS: the service's certificate is checked by a validator built from
                // service.pfx, and this client presents client.pfx, both under the app data path.
                httpHandler.ServerCertificateCustomValidationCallback = ServiceCertificate.Validator(Path.Combine(App.Current.AppDataPath, "service.pfx"));
                httpHandler.ClientCertificates.Add(new X509Certificate2(certPath));
                using var channel = GrpcChannel.ForAddress("https://localhost:28443", new GrpcChannelOptions { HttpHandler = httpHandler });
                Log.Information("Creating grpc client");
                var client = new EnvironmentClient(channel);
                Log.Information("Calling api");
                // A synchronous call; it runs on the worker thread, so the UI stays responsive.
                DetectEnvironmentResponse response = client.DetectEnvironment(new DetectEnvironmentRequest());

                if (response.ApplianceRuntime == ApplianceRuntimeType.Unknown)
                {
                    Log.Error("A valid runtime could not be found. Cannot continue");
                    environmentIssueDetected = true;
                    environmentIssueMessage = string.Format("An appropriate VM hypervisor could not be detected or installed.");
                    return;
                }
                if (response.PreviousVersion != null)
                {
                    Log.Information("Previous Dalvitec product was detected");
                    // Migration is permitted only if no reported issue is required, e.g. one
                    // optional and one required issue give false; every issue is still stored in
                    // the model.
                    var canMigrate = true;
                    foreach (var issue in response.PreviousVersion.PreMigrationIssue)
                    {
                        model.Migration.PreMigrationIssues.Add(new MigrationOptions.PreMigrationIssue(issue.Message, issue.Required));
                        canMigrate = canMigrate && !issue.Required;
                    }
                    model.Migration.PreviousBuildNumber = response.PreviousVersion.BuildNumber;
                    model.Migration.IsMigrationPermitted = canMigrate;
                }
                Log.Information("Saving runtime to model");
                // Casts between two enum types, so their numeric members must line up.
                model.Appliance.RuntimeType = (Configuration.ApplianceRuntimeType)response.ApplianceRuntime;
                model.Appliance.IsRuntimeInstalled = response.IsApplianceRuntimeInstalled;
                if (response.HasExistingNetworkInterfaceIndex)
                {
                    Log.Information("Existing network interface index found: {0}", response.ExistingNetworkInterfaceIndex);
                    model.Network.ExistingInterfaceIndex = response.ExistingNetworkInterfaceIndex;
                }

                // Runtime, migration and interface data are already saved, so the model keeps them
                // even when one of the following checks fails.
                Log.Information("Checking for existing appliance machine");
                if (response.ExistingApplianceDetected)
                {
                    Log.Error($"The Dalvitec machine {applianceOptions.Name} already exists ");
                    environmentIssueDetected = true;
                    environmentIssueMessage = $"A VM with the name {applianceOptions.Name} already exists.";
                    return;
                }

                if (response.IsInsufficientFreeSpaceAvailable)
                {
                    // ByteSize renders the byte counts as readable sizes for the message.
                    var freeSpaceRequired = ByteSizeLib.ByteSize.FromBytes(response.FreeSpaceRequired).ToString();
                    var freeSpaceAvailable = ByteSizeLib.ByteSize.FromBytes(response.AvailableFreeSpace).ToString();
                    environmentIssueDetected = true;
                    environmentIssueMessage = $"Insufficient free disk space is available. Dalvitec On-Premise requires {freeSpaceRequired} of free space but only {freeSpaceAvailable} is available on the system drive.";
                    return;
                }

                if (response.IsVirtualisationEnabled == false)
                {
                    Log.Information("Virtualisation support is not enabled or supported on your computer. Virtualisation is required to run the Dalvitec On-Premise virtual machine.");
                    environmentIssueDetected = true;
                    environmentIssueMessage = $"Virtualisation support is not enabled or supported on your computer. Virtualisation is required to run the Dalvitec On-Premise virtual machine.";
                    return;
                }

                Log.Information("Finished environment detection");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception thrown detecting environment");
                // Rethrowing makes BackgroundWorker deliver the exception as RunWorkerCompleted's
                // Error instead of losing it.
                throw;
            }
            Log.Information("Finished environment detection without exceptions");
        }

        /// <summary>
        /// Raised through the synchronization context captured by RunWorkerAsync, after OnDoWork
        /// returns or throws.
        /// </summary>
        private void OnRunWorkerCompleted(object? sender, RunWorkerCompletedEventArgs e)
        {
            Log.Information("Environment detection complete");
            if (e.Error != null)
            {
                Log.Error(e.Error, "Error occurred detecting environment prior to setup.");
            }

            // An exception counts as a failure just like a detected issue; when cancelled, neither
            // branch runs, leaving the cancelled page in place.
            if ((environmentIssueDetected || e.Error != null) && isCancelled == false)
            {
                Log.Information("Environment problem");
                Messenger.Send(new FailurePageTransitionRequest(environmentIssueMessage!));
            }
            else if (isCancelled == false)
            {
                Log.Information("Environment transitioning to next page");
                Messenger.Send(new OutOfBandPageTransitionRequest(GetNextPage()!));
            }
        }
    }
}
