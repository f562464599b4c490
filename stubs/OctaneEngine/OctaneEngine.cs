// STAND-IN for the OctaneEngine downloader package, which the registry does not serve: the members
// VirtualBoxRuntime.Install calls. It downloads over HTTP for real, in ranged parts fetched side by
// side (one plain GET where the server gives no length or takes no ranges), retrying each part and
// reporting progress.
using Microsoft.Extensions.Logging;

namespace OctaneEngineCore
{
    public class PauseTokenSource
    {
        /// <summary>
        /// This stub ignores the logger factory and has no pause or resume members, unlike the
        /// package, whose PauseTokenSource pauses and resumes a running download.
        /// </summary>
        public PauseTokenSource(ILoggerFactory loggerFactory) { }
    }
}

namespace OctaneEngine
{
    using OctaneEngineCore;

    public class OctaneConfiguration
    {
        public int Parts { get; set; } = 4;
        public int BufferSize { get; set; } = 8192;
        /// <summary>
        /// Never read in this stub, so nothing is drawn on the console, whereas the package shows a
        /// progress bar when this is true.
        /// </summary>
        public bool ShowProgress { get; set; }
        public int NumRetries { get; set; } = 10;
        public Action<bool> DoneCallback { get; set; } = _ => { };
        /// <summary>
        /// Called with the share of the file downloaded so far, from 0 to 1.
        /// </summary>
        public Action<double> ProgressCallback { get; set; } = _ => { };
    }

    public static class Engine
    {
        /// <summary>
        /// The pauseTokenSource argument is never used here, so a download in this stub runs until
        /// it finishes, fails or is cancelled.
        /// </summary>
        public static async Task DownloadFile(string url, ILoggerFactory loggerFactory, string outFile,
            OctaneConfiguration config, PauseTokenSource pauseTokenSource, CancellationTokenSource cancelTokenSource)
        {
            var logger = loggerFactory.CreateLogger("OctaneEngine");
            var token = cancelTokenSource.Token;
            using var client = new HttpClient();
            try
            {
                using var head = await client.SendAsync(new HttpRequestMessage(HttpMethod.Head, url), token);
                var length = head.Content.Headers.ContentLength ?? 0;
                var ranged = head.Headers.AcceptRanges.Contains("bytes") && length > 0;
                var parts = ranged ? Math.Max(1, config.Parts) : 1;
                long done = 0;

                await using (var file = new FileStream(outFile, FileMode.Create, FileAccess.Write, FileShare.Write))
                    file.SetLength(ranged ? length : 0);

                var partSize = ranged ? (length + parts - 1) / parts : 0;
                await Task.WhenAll(Enumerable.Range(0, parts).Select(part => Retry(config.NumRetries, logger, async () =>
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, url);
                    var start = part * partSize;
                    if (ranged)
                        request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(start, Math.Min(length, start + partSize) - 1);
                    using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
                    response.EnsureSuccessStatusCode();
                    await using var input = await response.Content.ReadAsStreamAsync(token);
                    await using var file = new FileStream(outFile, FileMode.Open, FileAccess.Write, FileShare.Write);
                    file.Position = start;
                    var buffer = new byte[config.BufferSize];
                    long written = 0;
                    try
                    {
                        int read;
                        while ((read = await input.ReadAsync(buffer, token)) > 0)
                        {
                            await file.WriteAsync(buffer.AsMemory(0, read), token);
                            written += read;
                            var total = Interlocked.Add(ref done, read);
                            if (length > 0)
                                config.ProgressCallback((double)total / length);
                        }
                    }
                    catch
                    {
                        Interlocked.Add(ref done, -written);
                        throw;
                    }
                })));
                config.DoneCallback(true);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Download of {Url} failed", url);
                config.DoneCallback(false);
                throw;
            }
        }

        private static async Task Retry(int retries, ILogger logger, Func<Task> action)
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    await action();
                    return;
                }
                catch (Exception e) when (attempt < retries && e is not OperationCanceledException)
                {
                    logger.LogWarning(e, "Download part failed, retrying");
                }
            }
        }
    }
}
