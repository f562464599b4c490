/*
 * Runs a settings save against the local system-setup gRPC service and exposes its progress for
 * binding. StartSetupRunner works on a thread-pool thread. It opens a TLS channel that uses client
 * and service certificates, requests a reconfigure-only setup with the chosen network options,
 * then alternates between streaming status and polling the execution state while that state is
 * Applying or Unknown. Progress fields are written only on the dispatcher thread inside
 * StreamProgress, and IsFinished plus OnSaveSettingsComplete tell the window that the run has
 * ended.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Grpc.Core;
using Grpc.Net.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using static Dalvitec.OPC.GRPC.SystemSetup;
using Dalvitec.OPC.SystemTray.Models;

namespace Dalvitec.OPC.SystemTray.Windows.Settings;
public class SaveSettingsProgressViewModel : ObservableRecipient
{
    /// <summary>
    /// Raised from the worker thread, not the UI thread, so subscribers must marshal UI work
    /// themselves.
    /// </summary>
    public delegate void SaveSettingsCompletedHandler();
    public event SaveSettingsCompletedHandler OnSaveSettingsComplete;

    private string installStatus;
    /// <summary>
    /// The progress properties have no setters; StreamProgress writes their fields through
    /// SetProperty so bindings get change notifications.
    /// </summary>
    public string InstallStatus
    {
        get => installStatus;
    }

    private float installProgress;
    public float InstallProgress
    {
        get => installProgress;
    }

    private string taskStatus;
    public string TaskStatus
    {
        get => taskStatus;
    }

    /// <summary>
    /// Starts at 0 so the task bar begins determinate and empty; a null value turns it
    /// indeterminate.
    /// </summary>
    private float? taskProgress = 0;
    public float? TaskProgress
    {
        get => taskProgress;
    }

    public bool IsTaskProgressIndeterminate
    {
        get => !taskProgress.HasValue;
    }

    /// <summary>
    /// Set once the run ends, whether it succeeded or failed, and before OnSaveSettingsComplete is
    /// raised.
    /// </summary>
    public bool IsFinished { get; private set; } = false;

    /// <summary>
    /// Must be set before StartSetupRunner. If it is null, reading Network throws inside the try,
    /// and the user sees the error box.
    /// </summary>
    public OptionsRoot Configuration { get ; set; }

    public void StartSetupRunner()
    {
        Task.Run(async () =>
        {
            try
            {
                // The client certificate from client.pfx is presented to the service, and the
                // service's certificate is checked by a validator built from service.pfx.
                var clientCertPath = Path.Combine(App.Current.AppDataPath, "client.pfx");
                var httpHandler = new HttpClientHandler();
                httpHandler.ServerCertificateCustomValidationCallback = Dalvitec.OPC.GRPC.ServiceCertificate.Validator(Path.Combine(App.Current.AppDataPath, "service.pfx"));
                httpHandler.ClientCertificates.Add(new X509Certificate2(clientCertPath));
                using var channel = GrpcChannel.ForAddress("https://localhost:28443", new GrpcChannelOptions { HttpHandler = httpHandler });
                var client = new SystemSetupClient(channel);

                client.StartSystemSetup(new GRPC.StartSystemSetupRequest()
                {
                    ConfigurationType = GRPC.ConfigurationType.ReconfigureOnly,
                    MigrationPreference = GRPC.MigrationPreference.None,
                    NetworkMode = (GRPC.NetworkMode)Configuration.Network.NetworkMode,
                    IPv4AllocationStrategy = (GRPC.IPAllocationStrategy)Configuration.Network.IPAllocationStrategy,
                    IPv4NetworkAddress = Configuration.Network.NetworkAddress,
                    IPv4Address = Configuration.Network.IpAddress,
                    IPv4Subnet = Configuration.Network.Subnet,
                    IPv4Gateway = Configuration.Network.Gateway,
                    IPv4DNS1 = Configuration.Network.Dns1,
                    IPv4DNS2 = Configuration.Network.Dns2,
                });

                var executionStatus = client.GetSystemSetupExecutionStatus(new());

                // A status stream can end while setup is still applying, so the state is polled
                // again and streaming resumes until the state leaves Applying and Unknown.
                while (executionStatus.ExecutionStatus is GRPC.ExecutionStatus.Applying or GRPC.ExecutionStatus.Unknown)
                {
                    await StreamProgress(client);
                    executionStatus = client.GetSystemSetupExecutionStatus(new());
                }

                // Only these states count as failure; any other state that ends the loop is
                // treated as a successful save.
                if (executionStatus.ExecutionStatus is GRPC.ExecutionStatus.RollingBack or GRPC.ExecutionStatus.RolledBack or GRPC.ExecutionStatus.Aborting or GRPC.ExecutionStatus.Aborted)
                {
                    throw new InvalidOperationException($"The settings were not saved, the setup ended {executionStatus.ExecutionStatus}.");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and reported but not rethrown, so the run still reaches
                // the completion steps below.
                Serilog.Log.Error(ex, "Exception thrown during progress");
                Application.Current.Dispatcher.Invoke(() => MessageBox.Show("The settings could not be saved.", "Dalvitec Settings", MessageBoxButton.OK, MessageBoxImage.Error));
            }

            // Order matters: IsFinished must be true before the event, or the window's Closing
            // handler would cancel the Close done in response.
            IsFinished = true;
            OnSaveSettingsComplete?.Invoke();
        });
    }

    private async Task StreamProgress(SystemSetupClient client)
    {
        using var call = client.StreamSystemSetupStatus(new GRPC.SystemSetupStatusRequest());

        using var cts = new CancellationTokenSource();
        var cancellationToken = cts.Token;

        IAsyncEnumerator<GRPC.SystemSetupStatusResponse> enumerator = call.ResponseStream.ReadAllAsync(cancellationToken).GetAsyncEnumerator();

        try
        {
            while (await enumerator.MoveNextAsync())
            {
                var reply = enumerator.Current;

                // Invoke blocks until the UI thread has applied the update, so bound properties
                // never change off the dispatcher.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The cast comes before the division, so this is float math. For example,
                    // CurrentTask 3 with TotalTasks 4 gives 2/4·100 = 50 and the text "2/4 tasks
                    // completed"; the task in progress is not counted as done.
                    var overallProgress = (float)(reply.CurrentTask - 1) / reply.TotalTasks * 100;
                    SetProperty(ref installStatus, $"{reply.CurrentTask - 1}/{reply.TotalTasks} tasks completed", nameof(InstallStatus));
                    SetProperty(ref installProgress, overallProgress, nameof(InstallProgress));
                    SetProperty(ref taskStatus, reply.Message, nameof(TaskStatus));
                    SetProperty(ref taskProgress, reply.CurrentTaskProgress, nameof(TaskProgress));
                    // IsTaskProgressIndeterminate is derived from taskProgress and has no field,
                    // so it needs its own notification.
                    OnPropertyChanged(nameof(IsTaskProgressIndeterminate));
                });
            }
        }
        finally
        {
            // Runs even when reading the stream throws, so the enumerator is always released
            // before the call is disposed.
            await enumerator.DisposeAsync();
        }
    }
}
