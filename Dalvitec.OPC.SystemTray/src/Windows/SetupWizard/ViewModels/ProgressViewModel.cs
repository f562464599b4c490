/*
 * Runs the progress page of the setup wizard. StartSystemConfiguration works on a pool thread: it
 * opens a gRPC channel to the service with a client certificate, starts or resumes system setup,
 * and then polls the execution status. While setup runs, StreamProgress copies each streamed
 * update into private fields and raises their change notifications through the dispatcher. Once
 * the status settles, the loop sends one messenger message that chooses what happens next: a
 * reboot, the finished page, the cancelled page or the failure page. Cancel asks the service to
 * cancel and sets isCancelled, which swaps the two visibility properties and decides how a later
 * RolledBack status is read.
 */
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using Dalvitec.OPC.GRPC;
using static Dalvitec.OPC.GRPC.SystemSetup;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Contracts;
using Dalvitec.OPC.SystemTray.Enums;
using Dalvitec.OPC.SystemTray.Models;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels.Contracts;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Messages;
using Grpc.Core;
using Grpc.Net.Client;
using Serilog;
using Environment = System.Environment;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels;

internal class ProgressViewModel: BaseViewModel, IProgressViewModel
{
    public ProgressViewModel(OptionsRoot configurationRoot) : base(configurationRoot) { }

    /// <summary>
    /// The progress properties have no setters and stay null or zero until the first streamed
    /// update; only StreamProgress writes their fields and raises their changes.
    /// </summary>
    private string installStatus;
    public string InstallStatus { get { return installStatus; } }

    private float installProgress;
    public float InstallProgress { get { return installProgress; } }

    private string taskStatus;
    public string TaskStatus { get { return taskStatus; } }

    private float taskProgress;
    public float TaskProgress { get { return taskProgress; } }

    private bool isTaskProgressIndeterminate;
    public bool IsTaskProgressIndeterminate
    {
        get { return isTaskProgressIndeterminate; }
    }

    /// <summary>
    /// Set only by Cancel. The visibility getters and the polling loop on the pool thread both read
    /// it.
    /// </summary>
    private bool isCancelled;
    /// <summary>
    /// This and SetupRevertingVisibility are complements, so the view shows exactly one of the two
    /// panels.
    /// </summary>
    public System.Windows.Visibility SetupInProgressVisibility
    {
        get
        {
            if(isCancelled)
            {
                return Visibility.Collapsed;
            }
            return Visibility.Visible;
        }
    }

    public System.Windows.Visibility SetupRevertingVisibility
    {
        get
        {
            if (!isCancelled)
            {
                return Visibility.Collapsed;
            }
            return Visibility.Visible;
        }
    }


    /// <summary>
    /// The flag is set before the cancel call, so a RolledBack status seen afterwards leads to the
    /// cancelled page rather than the failure page.
    /// </summary>
    public override void Cancel()
    {
        isCancelled= true;

        // Create HTTP client handler
        var path = Path.Combine(App.Current.AppDataPath, "client.pfx");
        var httpHandler = new HttpClientHandler();

        // Accepts only the service's own certificate
        httpHandler.ServerCertificateCustomValidationCallback = ServiceCertificate.Validator(Path.Combine(App.Current.AppDataPath, "service.pfx"));
        httpHandler.ClientCertificates.Add(new X509Certificate2(path));

        // Create gRPC channel
        var channelOptions = new GrpcChannelOptions { HttpHandler = httpHandler };
        // The using declaration disposes the channel when Cancel returns, which is after the
        // blocking CancelSystemSetup call has completed.
        using var channel = GrpcChannel.ForAddress("https://localhost:28443", channelOptions);
        var client = new SystemSetupClient(channel);

        var cancelRequest = new CancelSystemSetupRequest();
        client.CancelSystemSetup(cancelRequest);

        // Both properties are raised together so the bindings swap from the in-progress panel to
        // the reverting panel at the same moment.
        Application.Current.Dispatcher.Invoke(() => {
            OnPropertyChanged(nameof(SetupInProgressVisibility));
            OnPropertyChanged(nameof(SetupRevertingVisibility));
        });
    }

    /// <summary>
    /// Explicit implementation that maps the wizard contract's IsActive onto the base class's
    /// property.
    /// </summary>
    bool IWizardPageViewModel.IsActive { get => IsActive; set => IsActive = value; }

    public override bool CanGoBackward()
    {
        return false;
    }

    public override bool CanGoForward()
    {
        return false;
    }

    /// <summary>
    /// Used as the target of the success transition sent when the status is Completed.
    /// </summary>
    public override string GetNextPage()
    {
        return "finished";
    }

    public void StartSystemConfiguration()
    {
        Log.Information("Dispatcher thread id: {0}", Application.Current.Dispatcher.Thread.ManagedThreadId);
        // Polling and streaming run off the UI thread; every change the UI can see is marshalled
        // back with Dispatcher.Invoke, which blocks this thread until the UI has handled it.
        Task.Run(async () => {
            try
            {
                // Create HTTP client handler
                var path = Path.Combine(App.Current.AppDataPath, "client.pfx");
                var httpHandler = new HttpClientHandler();

                // Accepts only the service's own certificate
                httpHandler.ServerCertificateCustomValidationCallback = ServiceCertificate.Validator(Path.Combine(App.Current.AppDataPath, "service.pfx"));
                httpHandler.ClientCertificates.Add(new X509Certificate2(path));

                // Create gRPC channel
                var channelOptions = new GrpcChannelOptions { HttpHandler = httpHandler };
                using var channel = GrpcChannel.ForAddress("https://localhost:28443", channelOptions);

                var client = new SystemSetupClient(channel);

                // Trigger the installation and stream the progress

                bool isResuming = false;

                // Determine we're resuming
                var localAppPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // When the resume marker exists, setup is resumed instead of started. The marker
                // is deleted before the resume request is sent, so a later run starts fresh even
                // if that request fails.
                var resumeFile = Path.Combine(localAppPath, "Dalvitec", "resume");

                if (File.Exists(resumeFile))
                {
                    isResuming = true;
                    File.Delete(resumeFile);
                }

                if (isResuming)
                {
                    // Resume
                    var request = new ResumeSystemSetupRequest();

                    client.ResumeSystemSetup(request);
                }
                else
                {
                    // Start
                    var request = new StartSystemSetupRequest();
                    // A fresh start sends the choices collected by the earlier pages; the casts
                    // turn the model's values into the gRPC enums by number.
                    request.ConfigurationType = ConfigurationType.FullInstall;
                    request.MigrationPreference = this.model.Migration.MigrationPreference;
                    request.NetworkMode = (NetworkMode)this.model.Network.NetworkMode;
                    request.IPv4AllocationStrategy = (IPAllocationStrategy)this.model.Network.IPAllocationStrategy;
                    request.IPv4NetworkAddress = this.model.Network.NetworkAddress;
                    request.IPv4Address = this.model.Network.IpAddress;
                    request.IPv4Subnet = this.model.Network.Subnet;
                    request.IPv4Gateway = this.model.Network.Gateway;
                    request.IPv4DNS1 = this.model.Network.Dns1;
                    request.IPv4DNS2 = this.model.Network.Dns2;

                    client.StartSystemSetup(request);
                }

                
                // Each pass reads the status once. Each named status sends exactly one message and
                // then leaves the loop. Any other status streams progress until the stream ends,
                // then polls again.
                while(true)
                {
                    var statusResult = client.GetSystemSetupExecutionStatus(new SystemSetupExecutionStatusRequest());

                    switch(statusResult.ExecutionStatus)
                    {
                        // Reaching a pending reboot ends this loop; the progress that follows is
                        // picked up when a later run finds the resume marker.
                        case ExecutionStatus.PendingReboot:
                            {
                                Application.Current.Dispatcher.Invoke(() => Messenger.Send(new RebootRequest()));
                                break;
                            }
                        case ExecutionStatus.Completed:
                            {
                                Application.Current.Dispatcher.Invoke(() => Messenger.Send(new OutOfBandPageTransitionRequest(GetNextPage(), WizardCloseResult.SUCCESS)));
                                break;
                            }
                        case ExecutionStatus.RolledBack:
                            if (isCancelled)
                            {
                                Application.Current.Dispatcher.Invoke(() => Messenger.Send(new CancelledPageTransitionRequest()));
                            }
                            else
                            {
                                Application.Current.Dispatcher.Invoke(() => Messenger.Send(new FailurePageTransitionRequest()));
                            }
                            break;
                        case ExecutionStatus.Aborted:
                            Application.Current.Dispatcher.Invoke(() => Messenger.Send(new FailurePageTransitionRequest()));
                            break;
                        default:
                            // The continue skips the break below, so the loop polls the status
                            // again once the stream closes.
                            await StreamProgress(client);
                            continue;
                    }

                    break;
                }
            }
            catch(Exception ex)
            {
                // Any exception, from loading a certificate, from a gRPC call or from the stream,
                // ends on the failure page.
                Log.Error(ex, "Exception thrown during progress");
                Application.Current.Dispatcher.Invoke(() => Messenger.Send(new FailurePageTransitionRequest()));
            }
        });
    }
    /// <summary>
    /// Reads the server stream until the service closes it or the call fails. The token source is
    /// never cancelled, so nothing on this side stops the read early.
    /// </summary>
    private async Task StreamProgress(SystemSetupClient client)
    {
        using var streamingCall = client.StreamSystemSetupStatus(new SystemSetupStatusRequest());
        using var cancellationTokenSource = new CancellationTokenSource();
        var cancellationToken = cancellationTokenSource.Token;
        await foreach (var response in streamingCall.ResponseStream.ReadAllAsync(cancellationToken))
        {
            // The cast to float avoids integer division. For example, CurrentTask 3 of TotalTasks
            // 8 gives (2 / 8) * 100 = 25 and the text "2/8 tasks completed". With TotalTasks 0,
            // the float division gives NaN or Infinity instead of throwing.
            var newInstallProgress = ((float)(response.CurrentTask - 1) / response.TotalTasks) * 100;
            var newInstallStatus = string.Format("{0}/{1} tasks completed", response.CurrentTask - 1, response.TotalTasks);

            Log.Information("Received progress update");
            // Each field is compared before it is assigned, so a change is raised only when the
            // value actually differs; repeated identical updates cause no UI work.
            if(this.installStatus != newInstallStatus)
            {
                Log.Information("Updating install status: old {0}, new {1}", this.installStatus, newInstallStatus);
                this.installStatus = newInstallStatus;
                Application.Current.Dispatcher.Invoke(() => OnPropertyChanged(nameof(InstallStatus)));
            }

            if (this.installProgress != newInstallProgress)
            {
                Log.Information("Updating install progress: old {0}, new {1}", this.installProgress, newInstallProgress);
                this.installProgress = newInstallProgress;
                Application.Current.Dispatcher.Invoke (() => OnPropertyChanged(nameof(InstallProgress)));
            }

            if (this.taskStatus != response.Message)
            {
                Log.Information("Updating task status: old {0}, new {1}", this.taskStatus, response.Message);
                this.taskStatus = response.Message;
                Application.Current.Dispatcher.Invoke(() => OnPropertyChanged(nameof(TaskStatus)));
            }

            if (this.taskProgress != response.CurrentTaskProgress)
            {
                Log.Information("Updating task progress: old {0}, new {1}", this.taskProgress, response.CurrentTaskProgress);
                this.taskProgress = response.CurrentTaskProgress;
                Application.Current.Dispatcher.Invoke(() => OnPropertyChanged(nameof(TaskProgress)));
            }

            // A CurrentTaskProgress of -1 marks the current task as indeterminate. In that case
            // TaskProgress is still set to -1 above, and this flag becomes true.
            if (this.isTaskProgressIndeterminate != (response.CurrentTaskProgress == -1))
            {
                Log.Information("Updating task progress indeterminate: old {0}, new {1}", this.isTaskProgressIndeterminate, response.CurrentTaskProgress);
                this.isTaskProgressIndeterminate = response.CurrentTaskProgress == -1;
                Application.Current.Dispatcher.Invoke(() => OnPropertyChanged(nameof(IsTaskProgressIndeterminate)));
            }
        }
    }
}
