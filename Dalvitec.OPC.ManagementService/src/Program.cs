/*
 * Hosts the management service, as a Windows service when run as one, serving its gRPC services on
 * localhost over HTTP/2 with TLS and a required client certificate. Main resolves the data folder,
 * points the static Serilog logger at a file there and writes default settings on first run. It
 * then layers configuration, loads both certificates, configures Kestrel, registers services and
 * maps the endpoints before running. The order matters: the logger must exist before UseSerilog
 * takes it, and the configuration file must exist before the XML source that reads it is built.
 */
using System.Security.Cryptography.X509Certificates;
using Dalvitec.OPC.Appliance.DependencyInjection.Extensions;
using Dalvitec.OPC.Configuration;
using Dalvitec.OPC.Configuration.Contracts;
using Dalvitec.OPC.Configuration.DependencyInjection.Extensions;
using Dalvitec.OPC.ManagementService.Appliance;
using Dalvitec.OPC.ManagementService.DependencyInjection.Extensions;
using Dalvitec.OPC.ManagementService.GRPC.Services;
using Dalvitec.OPC.Registry.DependencyInjection.Extensions;
using Dalvitec.OPC.RestClient.DependencyInjection.Extensions;
using Dalvitec.OPC.Shell.DependencyInjection.Extensions;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Serilog;

namespace Dalvitec.OPC.ManagementService;

/// <summary>
/// Entry point: the gRPC services over HTTPS on localhost:28443, with the certificates that the
/// CLI's generate-*-certificate commands write to AppDataPath; only the client.pfx one is let in.
/// </summary>
public static class Program
{
    private const int PORT = 28443;

    private const string LOG_OUTPUT_TEMPLATE = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] ({ThreadId}) {Message:lj} {NewLine}{Exception}";

    private const string LOG_FILE_NAME = "dalvitec-service.log";

    public static void Main(string[] args)
    {
        var appDataPath = App.AppDataPath;
        // The same writer is registered as a singleton below, so saves made by the services land
        // in the file that the XML source reloads on change.
        IObjectFileWriter<OptionsRoot> configurationFileWriter = new ObjectFileWriter<OptionsRoot>(Path.Combine(appDataPath, "configuration.xml"));

        // With no rolling set, Serilog stops writing to the file once it reaches the 1 GB limit;
        // UseSerilog with dispose true flushes and disposes this logger when the host stops.
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(Path.Combine(appDataPath, LOG_FILE_NAME),
                outputTemplate: LOG_OUTPUT_TEMPLATE,
                fileSizeLimitBytes: 1024 * 1024 * 1024 // 1GB
            )
            .Enrich.WithEnvironmentUserName()
            .Enrich.WithMachineName()
            .Enrich.WithThreadId()
            .Enrich.WithThreadName()
            .Enrich.WithProcessId()
            .Enrich.WithProcessName()
            .CreateLogger();

        var builder = WebApplication.CreateBuilder(args);
        builder.Host.UseWindowsService();
        builder.Host.UseSerilog(dispose: true);

        // On first run, defaults are written so the XML source below has a file to load.
        if (!File.Exists(configurationFileWriter.ObjectSavePath))
        {
            configurationFileWriter.Write(new OptionsRoot());
        }

        // Layered as the CLI does it: later sources override earlier ones.
        builder.Configuration
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["HyperV:ApplianceDownloadUrl"] = "https://get.dalvitec.example/amd64/dalvitec-hyperv.zip",
                ["HyperV:ApplianceStoragePath"] = Path.Combine(appDataPath, Guid.NewGuid().ToString()),

                ["VirtualBox:ApplianceDownloadUrl"] = "https://get.dalvitec.example/amd64/dalvitec-virtualbox.ova",
                ["VirtualBox:ApplianceStoragePath"] = Path.Combine(appDataPath, Guid.NewGuid().ToString())
            })
            .AddXmlFile(configurationFileWriter.ObjectSavePath, optional: true, reloadOnChange: true)
            .AddCommandLine(args)
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["HyperV:ApplianceLocalFileName"] = Path.Combine(appDataPath, "dalvitec-hyperv.zip"),
                ["VirtualBox:ApplianceLocalFileName"] = Path.Combine(appDataPath, "dalvitec-virtualbox.ova"),
                ["Application:CommonAppDataStoragePath"] = appDataPath,
            });

        // Both files are read once at startup with no password; a missing or unreadable file
        // throws here, and the service does not start.
        var serverCertificate = X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(appDataPath, "service.pfx"), null);
        var clientCertificate = X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(appDataPath, "client.pfx"), null);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(PORT, listen =>
        {
            // gRPC needs HTTP/2, and only HTTP/2 is offered on this endpoint.
            listen.Protocols = HttpProtocols.Http2;
            listen.UseHttps(https =>
            {
                https.ServerCertificate = serverCertificate;
                https.ClientCertificateMode = Microsoft.AspNetCore.Server.Kestrel.Https.ClientCertificateMode.RequireCertificate;
                // The chain and policy-error arguments are not consulted, so a self-signed client
                // certificate passes exactly when its hex thumbprint equals that of client.pfx,
                // compared case-insensitively.
                https.ClientCertificateValidation = (certificate, _, _) =>
                    string.Equals(certificate.Thumbprint, clientCertificate.Thumbprint, StringComparison.OrdinalIgnoreCase);
            });
        }));

        builder.Host.ConfigureServices((context, services) =>
        {
            services.AddConfiguration(context);
            services.AddSingleton(configurationFileWriter);
            services.AddAppliance();
            services.AddRegistry();
            services.AddShell();
            services.AddRestClient();
            services.AddStatusChecker();
            services.AddProductScanner();
            services.AddSystemSetupRunner();
            services.AddGRPCServices();
            services.AddHostedService<StatusCheckerHost>();
            // AddGrpc supplies the framework services that the MapGrpcService calls below rely on.
            services.AddGrpc();
        });

        var app = builder.Build();
        // Only these five services are reachable; each resolves its dependencies from the
        // registrations above.
        app.MapGrpcService<ConfigurationService>();
        app.MapGrpcService<SystemSetupService>();
        app.MapGrpcService<ApplianceStatusService>();
        app.MapGrpcService<ApplianceControlService>();
        app.MapGrpcService<EnvironmentService>();

        Log.Information("Starting management service on localhost:{0}", PORT);
        app.Run();
    }
}
