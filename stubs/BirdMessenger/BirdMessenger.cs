// STAND-IN for the BirdMessenger tus client package, which the registry does not serve: the members
// InstanceImport calls. It speaks tus 1.0 for real through the HttpClient the caller configures:
// creation by POST with Upload-Length and Upload-Metadata, then PATCH chunks with Upload-Offset.
using System.Net.Http.Headers;
using BirdMessenger.Collections;
using BirdMessenger.Delegates;
using BirdMessenger.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace BirdMessenger.Collections
{
    /// <summary>
    /// Upload metadata, sent as "key base64(value)" pairs.
    /// </summary>
    public class MetadataCollection : Dictionary<string, string>
    {
        public string Serialize() => string.Join(",",
            this.Select(pair => $"{pair.Key} {Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(pair.Value))}"));
    }
}

namespace BirdMessenger.Infrastructure
{
    public interface ITusUploadContext
    {
        /// <summary>
        /// Share of the file uploaded, from 0 to 1.
        /// </summary>
        double UploadPercentage { get; }
    }
}

namespace BirdMessenger.Delegates
{
    public delegate void UploadProgressEvent(ITusClient src, ITusUploadContext context);
}

namespace BirdMessenger
{
    public class TusClientOptions
    {
        public Uri TusHost { get; set; } = null!;
        public int UploadChunkSize { get; set; } = 1024 * 1024;
    }

    public class TusRequestOption
    {
        public bool UploadWithStreaming { get; set; }
    }

    public interface ITusClient
    {
        event UploadProgressEvent UploadProgress;
        Task<Uri> Create(FileInfo file, MetadataCollection metadata);
        Task<bool> Upload(Uri url, FileInfo file, CancellationToken? cancellationToken, TusRequestOption requestOption);
    }

    public class TusBuild
    {
        private readonly TusClientOptions options;
        private readonly IServiceCollection services = new ServiceCollection();
        private readonly IHttpClientBuilder httpClientBuilder;

        private TusBuild(Uri tusHost)
        {
            options = new TusClientOptions { TusHost = tusHost };
            httpClientBuilder = services.AddHttpClient(nameof(TusClient));
        }

        public static TusBuild DefaultTusClientBuild(Uri tusHost) => new(tusHost);

        public TusBuild Configure(Action<TusClientOptions, IHttpClientBuilder> configure)
        {
            configure(options, httpClientBuilder);
            return this;
        }

        public ITusClient Build()
        {
            var httpClient = services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>().CreateClient(nameof(TusClient));
            return new TusClient(httpClient, options);
        }
    }

    internal class TusClient : ITusClient
    {
        private const string TUS_VERSION = "1.0.0";
        private readonly HttpClient httpClient;
        private readonly TusClientOptions options;

        public TusClient(HttpClient httpClient, TusClientOptions options)
        {
            this.httpClient = httpClient;
            this.options = options;
        }

        public event UploadProgressEvent UploadProgress;

        public async Task<Uri> Create(FileInfo file, MetadataCollection metadata)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, options.TusHost) { Content = new ByteArrayContent(Array.Empty<byte>()) };
            request.Headers.Add("Tus-Resumable", TUS_VERSION);
            request.Headers.Add("Upload-Length", file.Length.ToString());
            request.Headers.Add("Upload-Metadata", metadata.Serialize());
            using var response = await httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return new Uri(options.TusHost, response.Headers.Location ?? throw new HttpRequestException("Upload created without a Location"));
        }

        public async Task<bool> Upload(Uri url, FileInfo file, CancellationToken? cancellationToken, TusRequestOption requestOption)
        {
            var token = cancellationToken ?? CancellationToken.None;
            await using var stream = file.OpenRead();
            var buffer = new byte[options.UploadChunkSize];
            long offset = 0;

            do
            {
                stream.Position = offset;
                var read = await stream.ReadAsync(buffer, token);
                var request = new HttpRequestMessage(HttpMethod.Patch, url)
                {
                    Content = requestOption.UploadWithStreaming
                        ? new StreamContent(new MemoryStream(buffer, 0, read))
                        : new ByteArrayContent(buffer, 0, read)
                };
                request.Headers.Add("Tus-Resumable", TUS_VERSION);
                request.Headers.Add("Upload-Offset", offset.ToString());
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/offset+octet-stream");
                using var response = await httpClient.SendAsync(request, token);
                if (!response.IsSuccessStatusCode || !response.Headers.TryGetValues("Upload-Offset", out var values))
                    return false;
                offset = long.Parse(values.First());
                UploadProgress?.Invoke(this, new UploadContext(file.Length == 0 ? 1 : (double)offset / file.Length));
            } while (offset < file.Length);

            return true;
        }

        private record UploadContext(double UploadPercentage) : ITusUploadContext;
    }
}
