// STAND-IN for the appliance's controller API (HTTPS on port 29443, Bearer key), which runs inside
// the appliance VM and can't be had here. A small server keeping its own state: instances (an
// import of an uploaded backup adds one), problems, tus uploads, imports and their jobs. It binds to
// loopback with a self-signed certificate. Settings (command line or environment):
//   --Key=SECRET (required; other keys get 401)  --Port=29443  --Status=ok  --ProblemCount=0
//   --Instances=name1,name2
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace ApplianceController;

public class ControllerState
{
    public record Instance(string help_centre, string agent_app, ushort http_port, ushort https_port);
    public record Upload(string ImportId, long Length, string FileName, string Path)
    {
        public long Offset { get; set; }
    }

    public string Status { get; set; } = "ok";
    public int ProblemCount { get; set; }
    public ConcurrentDictionary<string, Instance> Instances { get; } = new();
    public ConcurrentDictionary<string, string> Imports { get; } = new();
    public ConcurrentDictionary<string, Upload> Uploads { get; } = new();
    public ConcurrentDictionary<string, string> Jobs { get; } = new();

    public void AddInstance(string name, string host) =>
        Instances[name] = new Instance($"https://{host}/{name}/help", $"https://{host}/{name}/agent", 80, 443);
}

public static class ApplianceControllerServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var key = builder.Configuration["Key"] ?? throw new InvalidOperationException("Set the controller's key with --Key");
        var port = builder.Configuration.GetValue("Port", 29443);
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(SelfSignedCertificate())));

        var state = new ControllerState
        {
            Status = builder.Configuration["Status"] ?? "ok",
            ProblemCount = builder.Configuration.GetValue("ProblemCount", 0)
        };
        foreach (var name in (builder.Configuration["Instances"] ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries))
            state.AddInstance(name, $"127.0.0.1:{port}");
        builder.Services.AddSingleton(state);

        var app = builder.Build();
        app.Use(async (context, next) =>
        {
            if (context.Request.Headers.Authorization != $"Bearer {key}")
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next();
        });

        app.MapPost("/api/controller/session", (HttpRequest request) =>
        {
            var token = Guid.NewGuid().ToString("N");
            return Results.Json(new { token, url = $"https://{request.Host}/login?token={token}" });
        });
        app.MapGet("/api/controller/status", () => Results.Json(new { status = state.Status, problemCount = state.ProblemCount }));
        app.MapGet("/api/controller/combined-status", () =>
            Results.Json(new { status = state.Status, problemCount = state.ProblemCount, instances = state.Instances }));
        app.MapGet("/api/instance", () => Results.Json(new { instances = state.Instances }));

        app.MapPost("/api/instance/import", () =>
        {
            var importId = Guid.NewGuid().ToString();
            state.Imports[importId] = importId;
            return Results.Json(new { import_id = importId });
        });

        // tus 1.0: creation, then PATCH chunks at the current offset.
        app.MapPost("/api/instance/import/upload/{importId}", (string importId, HttpRequest request, HttpResponse response) =>
        {
            if (!state.Imports.ContainsKey(importId) || !long.TryParse(request.Headers["Upload-Length"], out var length))
                return Results.BadRequest();
            var fileName = string.Empty;
            foreach (var pair in request.Headers["Upload-Metadata"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Trim().Split(' ');
                if (parts[0] == "filename" && parts.Length > 1)
                    fileName = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1]));
            }
            var uploadId = Guid.NewGuid().ToString("N");
            state.Uploads[uploadId] = new ControllerState.Upload(importId, length, fileName, Path.Combine(Path.GetTempPath(), uploadId));
            File.WriteAllBytes(state.Uploads[uploadId].Path, Array.Empty<byte>());
            response.Headers["Tus-Resumable"] = "1.0.0";
            return Results.Created($"/api/instance/import/upload/{importId}/{uploadId}", null);
        });
        app.MapMethods("/api/instance/import/upload/{importId}/{uploadId}", new[] { "PATCH" },
            async (string importId, string uploadId, HttpRequest request, HttpResponse response) =>
        {
            if (!state.Uploads.TryGetValue(uploadId, out var upload) || upload.ImportId != importId)
                return Results.NotFound();
            if (request.ContentType != "application/offset+octet-stream")
                return Results.StatusCode(StatusCodes.Status415UnsupportedMediaType);
            if (!long.TryParse(request.Headers["Upload-Offset"], out var offset) || offset != upload.Offset)
                return Results.Conflict();
            await using (var file = new FileStream(upload.Path, FileMode.Append))
                await request.Body.CopyToAsync(file);
            upload.Offset = new FileInfo(upload.Path).Length;
            response.Headers["Tus-Resumable"] = "1.0.0";
            response.Headers["Upload-Offset"] = upload.Offset.ToString();
            return Results.NoContent();
        });

        app.MapPost("/api/instance/import/{importId}/start", async (string importId, HttpRequest request) =>
        {
            using var body = await JsonDocument.ParseAsync(request.Body);
            string Field(string name) => body.RootElement.TryGetProperty(name, out var value) ? value.GetString() ?? string.Empty : string.Empty;
            var instanceId = Field("instance_id");
            var errors = new Dictionary<string, string[]>();
            var upload = state.Uploads.Values.FirstOrDefault(u => u.ImportId == importId && u.FileName == Field("export_file"));
            if (upload is null || upload.Offset != upload.Length)
                errors["import_id"] = new[] { "No complete upload of the export file was found for this import." };
            if (string.IsNullOrEmpty(instanceId) || state.Instances.ContainsKey(instanceId))
                errors["instance_id"] = new[] { "The instance id is missing or already taken." };
            if (Field("import_file_type") != "export")
                errors["import_file_type"] = new[] { "Only export files can be imported." };
            if (errors.Count > 0)
                return Results.Json(new { message = "The import could not be started.", errors }, statusCode: StatusCodes.Status422UnprocessableEntity);

            var jobId = Guid.NewGuid().ToString();
            var host = request.Host.ToString();
            state.Jobs[jobId] = "pending";
            _ = Task.Delay(500).ContinueWith(_ =>
            {
                state.AddInstance(instanceId, host);
                state.Jobs[jobId] = "success";
            });
            return Results.Json(new { instance_id = instanceId, job_id = jobId });
        });
        app.MapGet("/api/instance/import/progress/{jobId}", (string jobId) =>
            state.Jobs.TryGetValue(jobId, out var status) ? Results.Json(new { status }) : Results.NotFound());

        return app;
    }

    private static X509Certificate2 SelfSignedCertificate()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }
}

public static class Program
{
    public static void Main(string[] args) => ApplianceControllerServer.Build(args).Run();
}
