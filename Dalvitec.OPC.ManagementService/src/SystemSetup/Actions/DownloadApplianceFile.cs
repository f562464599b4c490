using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Dalvitec.OPC.Appliance.Contracts;
using Dalvitec.OPC.Configuration.Options;
using Dalvitec.OPC.ManagementService.SystemSetup.Contracts;
using Dalvitec.OPC.ManagementService.SystemSetup.Exceptions;
using Microsoft.Extensions.Options;
using Serilog;

namespace Dalvitec.OPC.ManagementService.SystemSetup.Actions;

/// <summary>
/// Runs only on a full install, before ImportApplianceFile at 60.
/// </summary>
public class DownloadApplianceFile : BaseAction
{
    /// <summary>
    /// Number of bytes in a gigabyte
    /// </summary>
    private const int GIGABYTE = 1_073_741_824;

    /// <summary>
    /// File download buffer size in bytes
    /// </summary>
    private const int BUFFER_SIZE = 81_920;

    private readonly IOptionsMonitor<ApplicationOptions> applicationOptions;

    public DownloadApplianceFile(IOptionsMonitor<ApplicationOptions> applicationOptions)
    {
        this.applicationOptions = applicationOptions;
    }

    public override int Priority
    {
        get { return 40; }
    }

    public override bool ConvergeApplies(SetupContext context)
    {
        return context.ConvergeRequest.ConfigurationType == ConfigurationType.FULL_INSTALL;
    }

    public override void Apply(SetupContext context, ISystemSetupRunner.ProgressChangeHandler progressChangeHandler, CancellationTokenSource cts)
    {
        /*
         * Although the below looks to be async i.e. a task with await calls, there is potential for a deadlock here if
         * no return points are hit. If it doesn't hit and exit point from this method the operation will appear to freeze
         * as the main thread is blocked by this task.
         *
         * Wrapping this in a task and waiting for it to synchronously complete ensures we do no deadlock with out async code.
         */
        Task.Run(async () =>
        {
            IApplianceRuntime applianceRuntime = context.ApplianceRuntime;
            string downloadUrl = applianceRuntime.ApplianceDownloadUrl;
            string localPath = applianceRuntime.ApplianceLocalFilePath;
            string destinationPath = Path.Combine(applicationOptions.CurrentValue.CommonAppDataStoragePath, localPath);

            // An existing file counts as already downloaded, with no size or content check. This
            // makes the step idempotent after a reboot, but a leftover truncated file would be
            // reused.
            if (File.Exists(destinationPath)) {
                return;
            }

            CreateDownloadPath(destinationPath);
            try
            {
                HttpClientHandler httpMessageHandler = new HttpClientHandler();
                using (HttpClient client = new HttpClient(httpMessageHandler))
                {
                    using (HttpResponseMessage response = await client.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cts.Token))
                    {
                        // An error answer is no appliance file; it fails the step and nothing is kept.
                        response.EnsureSuccessStatusCode();
                        using (Stream remoteStream = await response.Content.ReadAsStreamAsync())
                        {
                            float totalBytesRead = 0;
                            int bytesRead = 0;
                            byte[] buffer = new byte[BUFFER_SIZE];
                            long? totalSize = response.Content.Headers.ContentLength;
                            string? totalSizeHuman = null;
                            if (totalSize.HasValue)
                            {
                                totalSizeHuman = Math.Round(totalSize.Value / (double)GIGABYTE, 2).ToString();
                            }

                            // FileMode.Create truncates anything already at the path, so a
                            // download always starts from byte zero.
                            using (FileStream localStream = File.Open(destinationPath, FileMode.Create))
                            {
                                while ((bytesRead = await remoteStream.ReadAsync(buffer, 0, BUFFER_SIZE, cts.Token)) != 0)
                                {
                                    await localStream.WriteAsync(buffer, 0, bytesRead, cts.Token);
                                    totalBytesRead += bytesRead;
                                    if (totalSize.HasValue)
                                    {
                                        // Each progress report is a percentage of the whole file,
                                        // for example 536870912 of 1073741824 bytes gives 50.
                                        float percentage = (totalBytesRead / totalSize.Value) * 100f;
                                        string readSize = Math.Round(totalBytesRead / (double)GIGABYTE, 2).ToString();
                                        progressChangeHandler($"Downloading VM file ({readSize} GB of {totalSizeHuman} GB downloaded)", percentage);
                                    }
                                    else
                                    {
                                        progressChangeHandler("Downloading VM file", -1);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Clean up partial download
                File.Delete(destinationPath);

                // If the cancel operation was not the cause re-throw
                if (cts.IsCancellationRequested == false) {
                    // When cancellation caused the failure, the exception is swallowed and Apply
                    // returns normally. The runner then rolls back at its next check between
                    // actions.
                    throw;
                }
            }

        })
        .Wait();
    }

    private void CreateDownloadPath(string destinationPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
    }
}
