/*
 * Calls a controller's REST API over HTTPS through one shared HttpClient, which sends a bearer
 * token and a JSON Accept header with every request. Each method builds its endpoint from the base
 * URI, sends the request, waits for it (GetCombinedStatus awaits, the others block) and reads the
 * camel-case JSON reply into a model. Failures are logged and become a fallback value instead of
 * an exception: the base URL, an empty string, false or null. An import takes two steps:
 * GenerateImportId gets an id, then ImportInstance passes that id, the shared HttpClient, the
 * token and the settings to an InstanceImport.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using BirdMessenger;
using Dalvitec.OPC.RestClient.Contracts;
using Dalvitec.OPC.RestClient.Models.Controller;
using Dalvitec.OPC.RestClient.Models.Instance;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Serilog;

namespace Dalvitec.OPC.RestClient
{
    public class Client : IClient
    {
        /// <summary>
        /// All requests go to this port, because the base URI is built from the host and this
        /// constant alone.
        /// </summary>
        private const int DEFAULT_OPC_PORT = 29443;
        private readonly Uri baseUri;
        /// <summary>
        /// Kept only to hand to InstanceImport, which builds its own tus HttpClient and must set
        /// the bearer header again.
        /// </summary>
        private readonly string token;
        private readonly HttpClient httpClient;
        /// <summary>
        /// Camel-case resolver used to read every reply here, and passed on to InstanceImport for
        /// its replies.
        /// </summary>
        private readonly JsonSerializerSettings jsonDeserialiserSettings;

        /// <summary>
        /// A handler passed in by the caller is changed in place: its SslProtocols and certificate
        /// callback are overwritten before the HttpClient takes it.
        /// </summary>
        public Client(string host, string token, HttpClientHandler handler = null)
        {
            this.token = token;

            var builder = new UriBuilder("https", host, DEFAULT_OPC_PORT);
            baseUri = builder.Uri;

            if (handler == null)
            {
                handler = new HttpClientHandler();
            }
            // Limits negotiation to TLS 1.0, 1.1 and 1.2.
            handler.SslProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
            handler.ServerCertificateCustomValidationCallback = (message, cert, chain, sslPolicyErrors) =>
            {
                // Accept the cert regardless because appliances are configured with self-signed certs.
                return true;
            };

            httpClient = new HttpClient(handler);
            // Added once as a default header, so every request from this client carries the token;
            // using a different token needs a new Client.
            httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {token}");
            httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

            jsonDeserialiserSettings = new JsonSerializerSettings() { ContractResolver = new DefaultContractResolver() { NamingStrategy = new CamelCaseNamingStrategy() } };
        }

        /// <summary>
        /// Falls back to the bare base URL whenever the POST fails, returns a non-success status or
        /// has no Url. Otherwise it returns the server's URL with skip-first-run=1 added to the
        /// query, keeping the other parameters; a query ?t=x becomes ?t=x&amp;skip-first-run=1, and
        /// any existing skip-first-run value is replaced.
        /// </summary>
        public string GenerateSessionUrl()
        {
            var sessionUrl = this.baseUri.AbsoluteUri;

            try
            {
                var endpointUrl = new Uri(this.baseUri, "/api/controller/session");
                // .Result blocks the caller. Transport errors arrive wrapped in an
                // AggregateException and are caught below.
                var result = this.httpClient.PostAsync(endpointUrl, null).Result;

                if (result.IsSuccessStatusCode)
                {
                    var response = JsonConvert.DeserializeObject<ControllerSession>(result.Content.ReadAsStringAsync().Result, this.jsonDeserialiserSettings);
                    if (response?.Url != null)
                    {
                        var builder = new UriBuilder(response.Url);
                        var query = System.Web.HttpUtility.ParseQueryString(builder.Query);
                        query["skip-first-run"] = "1";
                        builder.Query = query.ToString();

                        sessionUrl = builder.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to generate session URL from endpoint.");
            }

            return sessionUrl;
        }

        /// <summary>
        /// Returns an empty string on any failure, so callers must check for empty before passing
        /// the id to ImportInstance.
        /// </summary>
        public string GenerateImportId()
        {
            var importId = string.Empty;

            try
            {
                var importEndpointUri = new Uri(this.baseUri, "/api/instance/import");
                var importResult = this.httpClient.PostAsync(importEndpointUri, null).Result;

                if (importResult.IsSuccessStatusCode)
                {
                    var response = JsonConvert.DeserializeObject<InstanceImportUID>(importResult.Content.ReadAsStringAsync().Result, this.jsonDeserialiserSettings);
                    if (response?.Import_Id != null)
                    {
                        importId = response.Import_Id;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to generate OPC import id.");
            }

            return importId;
        }

        /// <summary>
        /// Does the same lookup as InstanceImport.Status, but yields an empty string on failure
        /// where Status yields "failed". jobId goes into the path as given.
        /// </summary>
        public string GetImportStatus(string jobId)
        {
            var status = string.Empty;

            try
            {
                var statusEndpointUri = new Uri(this.baseUri, $"/api/instance/import/progress/{jobId}");
                var importResult = this.httpClient.GetAsync(statusEndpointUri).Result;

                if (importResult.IsSuccessStatusCode)
                {
                    var response = JsonConvert.DeserializeObject<InstanceImportProgress>(importResult.Content.ReadAsStringAsync().Result, this.jsonDeserialiserSettings);
                    if (response?.Status != null)
                    {
                        status = response.Status;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to get OPC import status.");
            }
            return status;
        }

        /// <summary>
        /// Confirm status of controller being ready.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token to cancel the ready check. </param>
        /// <returns>True when controller is ready to receive commands, otherwise False.</returns>
        public bool GetReadyStatus(CancellationToken? cancellationToken = null)
        {
            var endpointUri = new Uri(this.baseUri, "/api/controller/status");

            // With no token from the caller, the check gives up after 5 seconds. A token the
            // caller supplies gets no extra limit, so only that token and HttpClient's own timeout
            // apply.
            if (!cancellationToken.HasValue)
            {
                var cancellationTokenSource = new CancellationTokenSource();
                cancellationTokenSource.CancelAfter(TimeSpan.FromMilliseconds(5000));
                cancellationToken = cancellationTokenSource.Token;
            }

            var task = this.httpClient.GetAsync(endpointUri, cancellationToken.Value);
            try
            {
                // Wait rethrows a canceled or faulted request as AggregateException, and the catch
                // below turns that into false.
                task.Wait();
            }
            catch (AggregateException)
            {
                // Canceled, timed out, refused or unreachable: the controller is not ready.
                return false;
            }

            if (task.IsCanceled)
            {
                return false;
            }

            // Any 2xx status counts as ready; the body is not read.
            return task.Result.IsSuccessStatusCode;
        }

        /// <summary>
        /// Gets the controller status.
        /// </summary>
        /// <returns>ControllerStatus built from server response or null when request fails or times out.</returns>
        public ControllerStatus GetStatus()
        {
            // The 500 ms limit keeps a status poll short. A non-success status also returns null,
            // with nothing logged.
            try
            {
                var endpointUri = new Uri(this.baseUri, "/api/controller/status");
                var cancellationTokenSource = new CancellationTokenSource();
                cancellationTokenSource.CancelAfter(TimeSpan.FromMilliseconds(500));
                var result = this.httpClient.GetAsync(endpointUri, cancellationTokenSource.Token).Result;

                if (result.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<ControllerStatus>(result.Content.ReadAsStringAsync().Result, this.jsonDeserialiserSettings);
                }
            }
            catch (OperationCanceledException)
            {
                Log.Debug("OPC status lookup canceled");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to get OPC status.");
            }

            return null;
        }

        /// <summary>
        /// Gets the instances.
        /// </summary>
        public InstanceList GetInstances()
        {
            // Uses the same 500 ms limit as GetStatus and returns null on failure or a non-success
            // status.
            try
            {
                var endpointUri = new Uri(this.baseUri, "/api/instance");
                var cancellationTokenSource = new CancellationTokenSource();
                cancellationTokenSource.CancelAfter(TimeSpan.FromMilliseconds(500));
                var result = this.httpClient.GetAsync(endpointUri, cancellationTokenSource.Token).Result;

                if (result.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<InstanceList>(result.Content.ReadAsStringAsync().Result, this.jsonDeserialiserSettings);
                }
            }
            catch (OperationCanceledException)
            {
                Log.Debug("OPC instance lookup canceled");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to get OPC instances.");
            }

            return null;
        }

        public async Task<ControllerCombinedStatus> GetCombinedStatus()
        {
            try
            {
                var endpointUri = new Uri(this.baseUri, "/api/controller/combined-status");
                var cancellationTokenSource = new CancellationTokenSource();
                cancellationTokenSource.CancelAfter(TimeSpan.FromMilliseconds(500));
                // Awaiting the request means a cancel after 500 ms surfaces as an
                // OperationCanceledException, which is logged at debug level only.
                var result = await this.httpClient.GetAsync(endpointUri, cancellationTokenSource.Token);

                if (result.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<ControllerCombinedStatus>(result.Content.ReadAsStringAsync().Result, this.jsonDeserialiserSettings);
                }
            }
            catch (OperationCanceledException)
            {
                Log.Debug("OPC combined status lookup canceled");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to get OPC combined status.");
            }

            return null;
        }

        /// <summary>
        /// Sends nothing yet; the caller must call Start on the returned object. The file path is
        /// wrapped in a FileInfo without any check that the file exists.
        /// </summary>
        public InstanceImport ImportInstance(string importId, string instanceId, string filePath)
        {
            return new InstanceImport(this.httpClient, this.baseUri, this.token, importId, instanceId, new FileInfo(filePath), this.jsonDeserialiserSettings);
        }
    }
}
