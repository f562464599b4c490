/*
 * Watches an appliance's status over a gRPC server stream on a background thread and raises
 * ApplianceStateChanged for each update it receives. Start launches the worker once; Stop cancels
 * the shared CancellationTokenSource and swaps in a fresh one, so a later Start gets an
 * uncancelled token. The worker builds an HTTPS channel that presents a client certificate and
 * checks the server against a service certificate. It then loops, turning each stream response
 * into an ApplianceStatus with its Instance entries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Dalvitec.OPC.GRPC;
using Grpc.Core;
using Grpc.Net.Client;

namespace Dalvitec.OPC.SystemTray
{
    public class ApplianceStatusChecker : IApplianceStatusChecker
    {
        /// <summary>
        /// Raised on the worker thread, not the UI thread, so handlers must marshal any UI work
        /// themselves.
        /// </summary>
        public event IApplianceStatusChecker.ApplianceStateChangedHandler? ApplianceStateChanged;

        private readonly BackgroundWorker backgroundWorker = new BackgroundWorker();

        /// <summary>
        /// Stop replaces this after each cancel. The worker reads the token once at startup, so
        /// only the token it captured controls its loop.
        /// </summary>
        private CancellationTokenSource cts = new CancellationTokenSource();

        public ApplianceStatusChecker()
        {
            this.backgroundWorker.DoWork += OnDoWork;
            this.backgroundWorker.WorkerSupportsCancellation = true;
        }

        public void Dispose()
        {
            Stop();
            this.backgroundWorker.Dispose();
        }

        public void Start()
        {
            // Repeat calls are ignored while a worker runs, because RunWorkerAsync throws when the
            // worker is busy.
            if (this.backgroundWorker.IsBusy)
            {
                return;
            }

            this.backgroundWorker.RunWorkerAsync();
        }

        public void Stop()
        {
            if (!this.backgroundWorker.IsBusy)
            {
                return;
            }

            // The running worker holds the old token, so cancelling it ends the loop, interrupts
            // MoveNext and cuts the five-second pause short.
            this.cts.Cancel();
            this.cts = new CancellationTokenSource();
        }

        private void OnDoWork(object? sender, DoWorkEventArgs e)
        {
            // Certificates are read from the app data folder each time the worker starts. The
            // client certificate identifies this process, and the service certificate checks the
            // server.
            var clientCertFileName = Path.Combine(App.Current.AppDataPath, "client.pfx");

            var httpHandler = new HttpClientHandler();
            httpHandler.ServerCertificateCustomValidationCallback =
                ServiceCertificate.Validator(Path.Combine(App.Current.AppDataPath, "service.pfx"));

            httpHandler.ClientCertificates.Add(new X509Certificate2(clientCertFileName));

            using var channel = GrpcChannel.ForAddress("https://localhost:28443", new GrpcChannelOptions
            {
                HttpHandler = httpHandler
            });

            var client = new GRPC.ApplianceStatus.ApplianceStatusClient(channel);

            // Captured once, so a Stop that replaces cts still cancels this worker.
            var token = this.cts.Token;

            var request = new ApplianceStatusRequest();

            // The worker runs until Stop: a stream that ends or fails reports the state unknown and
            // opens again after a pause.
            while (!token.IsCancellationRequested)
            {
                using var serverStreamingCall = client.StreamApplianceStatus(request, cancellationToken: token);

                // Throwing here ends the worker, and BackgroundWorker catches the exception rather
                // than letting it escape.
                token.ThrowIfCancellationRequested();
                serverStreamingCall.ResponseStream.ReadAllAsync(token);
                token.ThrowIfCancellationRequested();

                try
                {
                    // Each read blocks the worker thread. MoveNext returns false when the server
                    // closes the stream normally.
                    while (serverStreamingCall.ResponseStream.MoveNext(token).GetAwaiter().GetResult())
                    {
                        var response = serverStreamingCall.ResponseStream.Current;
                        var instances = new List<Instance>();
                        foreach (var instance in response.Instances)
                        {
                            instances.Add(new Instance(instance.Name, instance.HelpCentreUrl, instance.AgentAppUrl));
                        }

                        ApplianceStateChanged?.Invoke(new ApplianceStatus(response.ApplianceMachineState, response.OPCState, response.ProblemCount, instances));
                    }
                }
                catch (Exception ex)
                {
                    // A failed or cancelled read is swallowed here, so the outer loop decides
                    // whether to reconnect.
                    Debug.WriteLine("Exception occured reading the stream: " + ex.ToString());
                }

                if (!token.IsCancellationRequested)
                {
                    // Runs after both a clean end and a failure. Listeners see Unknown states with
                    // zero problems until the stream delivers again.
                    ApplianceStateChanged?.Invoke(new ApplianceStatus(ApplianceMachineState.Unknown, OPCState.Unknown, 0, new List<Instance>()));
                    // Waits up to five seconds before reconnecting, and returns early if Stop
                    // cancels the token.
                    token.WaitHandle.WaitOne(TimeSpan.FromSeconds(5));
                }
            }
        }
    }
}
