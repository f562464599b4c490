/*
 * Uploads an export file to the controller over the tus resumable-upload protocol, then starts an
 * import job and watches it. Start runs the steps in a fixed order: UploadImportFile creates and
 * fills a tus upload under the import id, StartImport posts the import request and keeps the
 * returned job id, and a loop polls Status until the job succeeds, fails or runs out of time. The
 * tus metadata file name and Export_File are both the import id plus .zip, and that match is what
 * ties the upload to the start request. Progress reaches callers through two events, and any
 * failure ends as a logged false from Start.
 */
using BirdMessenger;
using BirdMessenger.Collections;
using BirdMessenger.Delegates;
using BirdMessenger.Infrastructure;
using Dalvitec.OPC.RestClient.Models.Instance;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Serilog;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Dalvitec.OPC.RestClient
{
    public class InstanceImport
    {
        /// <summary>
        /// Receives a whole-number percentage from 0 to 100.
        /// </summary>
        public delegate void UploadProgressedHandler(double percentage);
        public delegate void ImportProgressHandler(string message);
        /// <summary>
        /// Id from GenerateImportId. It is used in the tus URL, the metadata file name, the start
        /// URL and the request body.
        /// </summary>
        private readonly string importId;
        /// <summary>
        /// The HttpClient shared with Client, already carrying the bearer header. It handles the
        /// start request and polling but not the upload.
        /// </summary>
        private readonly HttpClient httpClient;
        private readonly ITusClient tusClient;
        private readonly Uri baseUri;
        private readonly string instanceId;
        private readonly FileInfo file;
        private readonly JsonSerializerSettings jsonDeserialiserSettings;
        /// <summary>
        /// Set only by StartImport after the start succeeds; Status queries the job with this id.
        /// </summary>
        private string importJobId;

        public event UploadProgressedHandler UploadProgress;
        public event ImportProgressHandler ImportProgress;

        /// <summary>
        /// Does no network work; it only builds and wires the tus client. authToken is used only
        /// for the tus client's headers.
        /// </summary>
        public InstanceImport(HttpClient httpClient, Uri baseUri, string authToken, string importId, string instanceId, FileInfo file, JsonSerializerSettings jsonDeserialiserSettings)
        {
            this.baseUri = baseUri;
            this.importId = importId;
            this.httpClient = httpClient;
            this.instanceId = instanceId;
            this.file = file;
            this.jsonDeserialiserSettings = jsonDeserialiserSettings;

            // One tus endpoint per import; id abc gives /api/instance/import/upload/abc on the
            // base host.
            var tusUploadUri = new Uri(this.baseUri, $"/api/instance/import/upload/{this.importId}");

            tusClient = TusBuild
                .DefaultTusClientBuild(tusUploadUri)
                .Configure((options, httpClientBuilder) =>
                {
                    httpClientBuilder
                        .ConfigureHttpClient(
                            (tusHttpClient) =>
                            {
                                // The tus HttpClient is separate from the shared one, so the token
                                // and Accept header have to be set again here.
                                tusHttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authToken);
                                tusHttpClient.DefaultRequestHeaders.Add("Accept", "application/json");
                            }
                        )
                        .ConfigurePrimaryHttpMessageHandler(() => 
                            new HttpClientHandler
                            {
                                UseCookies = false,
                                SslProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12,
                                ServerCertificateCustomValidationCallback = (message, cert, chain, sslPolicyErrors) =>
                                {
                                    // Accept the cert regardless because appliances are configured with self-signed certs.
                                    return true;
                                }
                            }
                        );
                })
                .Build();
            // The handler scales the upload fraction by 100 and rounds it, so 0.456 is reported as
            // 46.
            tusClient.UploadProgress += delegate (ITusClient _, ITusUploadContext context)
            {
                OnUploadProgress(Math.Round(100 * context.UploadPercentage));
            };
        }

        /// <summary>
        /// Every read makes a blocking GET. It returns "failed" for a non-success status or a
        /// missing status value. Transport errors are not caught here; they reach the caller, and
        /// inside Start they make it return false.
        /// </summary>
        public string Status
        {
            get
            {
                var endpointUri = new Uri(this.baseUri, $"/api/instance/import/progress/{this.importJobId}");
                var result = this.httpClient.GetAsync(endpointUri).Result;

                if (result.IsSuccessStatusCode)
                {
                    var json = result.Content.ReadAsStringAsync().Result;

                    if (json != null)
                    {
                        var response = JsonConvert.DeserializeObject<InstanceImportProgress>(json, this.jsonDeserialiserSettings);
                        if (response?.Status != null)
                        {
                            return response.Status;
                        }
                    }
                }

                return "failed";
            }
        }

        /// <summary>
        /// Start uploading a file and an instance import.
        /// </summary>
        /// <returns>true on success / false on error.</returns>
        public bool Start()
        {
            try
            {
                // Upload the import file
                this.UploadImportFile();

                // Start the import
                this.StartImport();

                // Wait for completion event.
                var sw = new Stopwatch();
                sw.Start();
                var status = string.Empty;
                // Master timeout
                while (sw.ElapsedMilliseconds < 5000)
                {
                    // Sleeps before the first read so the job has time to move on; each read
                    // raises ImportProgress with the status.
                    Thread.Sleep(1000);
                    status = this.Status;
                    OnImportProgress($"Import status: {status}");

                    if (status == "success")
                    {
                        break;
                    }

                    // Any value other than "success" or "pending", including the "failed" Status
                    // returns for a bad reply, stops the wait at once.
                    if (status != "pending")
                    {
                        throw new Exception("Import moved to failure status within time period");
                    }
                }

                // Reached when time runs out while the job is still pending.
                if (status != "success")
                {
                    throw new Exception("Import did not complete within time period");
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the upload, the start request and polling all end here. Callers
                // see only false, and the detail goes only to the log.
                Log.Error(ex, "Exception raised during import");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Virtual so a subclass can change how progress is reported; the event is raised only if
        /// it has subscribers.
        /// </summary>
        protected virtual void OnUploadProgress(double percentageProgressed)
        {
            UploadProgress?.Invoke(percentageProgressed);
        }

        protected virtual void OnImportProgress(string message)
        {
            ImportProgress?.Invoke(message);
        }

        /// <summary>
        /// Upload the repacked export file.
        /// </summary>
        private void UploadImportFile()
        {
            Log.Debug("Creating metadata");
            // The file name must equal the Export_File that StartImport sends, which is why both
            // are built from importId.
            var metadata = new MetadataCollection()
            {
                {"filename", $"{this.importId}.zip"}
            };

            Log.Debug("Creating upload");
            // tus creation step: registers the upload and returns its location, which Upload then
            // fills with the file's bytes.
            var createTask = this.tusClient.Create(this.file, metadata);
            // Wait rethrows a faulted or canceled create as AggregateException, which reaches
            // Start's catch.
            createTask.Wait();

            Log.Debug("Checking upload");
            if (createTask.Status != TaskStatus.RanToCompletion)
            {
                Log.Debug("Upload check failed.");
                throw new Exception("Upload check failed");
            }

            Log.Debug("Setting TUS request options");
            TusRequestOption option = new TusRequestOption()
            {
                UploadWithStreaming = true
            };

            Log.Debug("Uploading import file");
            var uploadTask = this.tusClient.Upload(createTask.Result, this.file, null, option);
            uploadTask.Wait();

            Log.Debug("Checking upload status");
            // Upload reports failure as false instead of throwing, so it is turned into an
            // exception here.
            if (!uploadTask.Result)
            {
                Log.Debug("Upload task failed.");
                throw new Exception("Upload task failed");
            }
        }

        private void StartImport()
        {
            Log.Debug("Generating import instance url");
            var startEndpointUri = new Uri(this.baseUri, $"/api/instance/import/{this.importId}/start");

            Log.Debug("Creating import instance model");
            InstanceImportData data = new InstanceImportData();
            data.Instance_Id = this.instanceId;
            // Sent as the string "false", not a JSON boolean.
            data.Use_Custom_Https_Port = "false";
            data.Import_File_Type = "export";
            data.Import_Id = this.importId;
            data.Export_File = $"{this.importId}.zip";

            Log.Debug("Serialising model");
            // Writes snake-case names, unlike the camel-case settings used to read replies.
            String json = JsonConvert.SerializeObject(data, new JsonSerializerSettings()
            {
                ContractResolver = new DefaultContractResolver() { NamingStrategy = new SnakeCaseNamingStrategy() }
            });

            Log.Debug("Sending request");
            var stringContent = new StringContent(json, Encoding.UTF8, "application/json");
            var startResult = this.httpClient.PostAsync(startEndpointUri, stringContent).Result;
            Log.Debug("Processing response");
            // The body is parsed before the status is checked, so an error reply's message and
            // field errors can still be read. A body that is not JSON throws here, and Start
            // returns false.
            var startResponse = JsonConvert.DeserializeObject<InstanceImportStatus>(startResult.Content.ReadAsStringAsync().Result, this.jsonDeserialiserSettings);

            // Both a success status and a job id are required; without the job id, Status could
            // not poll.
            if (startResult.IsSuccessStatusCode && startResponse?.Job_Id != null)
            {
                this.importJobId = startResponse.Job_Id;
                Log.Debug($"Instance import started successfully. Job id: {startResponse.Job_Id}.");
            }
            else
            {
                if (startResponse != null)
                {
                    // Deconstruct errors
                    var errorMessage = startResponse.Message ?? string.Empty;
                    // Each error entry is appended after a space; Message "Invalid." with
                    // Instance_Id ["required"] gives "Invalid. required".
                    if (startResponse.Errors?.Instance_Id != null)
                    {
                        foreach (var error in startResponse.Errors?.Instance_Id!)
                        {
                            errorMessage = $"{errorMessage} {error}";
                        }
                    }
                    if (startResponse.Errors?.Custom_Https_Port != null)
                    {
                        foreach (var error in startResponse.Errors?.Custom_Https_Port!)
                        {
                            errorMessage = $"{errorMessage} {error}";
                        }
                    }
                    if (startResponse.Errors?.Import_File_Type != null)
                    {
                        foreach (var error in startResponse.Errors?.Import_File_Type!)
                        {
                            errorMessage = $"{errorMessage} {error}";
                        }
                    }
                    if (startResponse.Errors?.Import_Id != null)
                    {
                        foreach (var error in startResponse.Errors?.Import_Id!)
                        {
                            errorMessage = $"{errorMessage} {error}";
                        }
                    }
                    if (startResponse.Errors?.Export_File != null)
                    {
                        foreach (var error in startResponse.Errors?.Export_File!)
                        {
                            errorMessage = $"{errorMessage} {error}";
                        }
                    }

                    Log.Error($"Instance import failed: {errorMessage}");
                }

                // Thrown whether or not error details were found; Start catches it and returns
                // false.
                throw new Exception("Upload task failed");
            }
        }
    }
}
