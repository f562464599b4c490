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
        public event IApplianceStatusChecker.ApplianceStateChangedHandler? ApplianceStateChanged;

        private readonly BackgroundWorker backgroundWorker = new BackgroundWorker();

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

            this.cts.Cancel();
            this.cts = new CancellationTokenSource();
        }

        private async void OnDoWork(object? sender, DoWorkEventArgs e)
        {
            var clientCertFileName = Path.Combine(App.Current.AppDataPath, "client.pfx");

            var httpHandler = new HttpClientHandler();
            httpHandler.ServerCertificateCustomValidationCallback =
                (HttpRequestMessage message, X509Certificate2? cert, X509Chain? chain, System.Net.Security.SslPolicyErrors sslPolicyErrors) =>
                {
                    return true;
                };

            httpHandler.ClientCertificates.Add(new X509Certificate2(clientCertFileName));

            var channel = GrpcChannel.ForAddress("https://localhost:28443", new GrpcChannelOptions
            {
                HttpHandler = httpHandler
            });

            var client = new GRPC.ApplianceStatus.ApplianceStatusClient(channel);

            var token = this.cts.Token;

            var request = new ApplianceStatusRequest();

            var serverStreamingCall = client.StreamApplianceStatus(request, cancellationToken: token);

            token.ThrowIfCancellationRequested();
            serverStreamingCall.ResponseStream.ReadAllAsync(token);
            token.ThrowIfCancellationRequested();

            try
            {
                await foreach (var response in serverStreamingCall.ResponseStream.ReadAllAsync(token))
                {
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
                Debug.WriteLine("Exception occured reading the stream: " + ex.ToString());
            }
        }
    }
}
