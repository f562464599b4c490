/*
 * Starts the built CLI and management service as separate dotnet processes and hands out a gRPC
 * channel to the service. Every process gets the VirtualBox home folder from VirtualBoxHost, and
 * callers can add their own environment variables. AppDataSnapshot saves four application data
 * files before a test and restores or deletes them afterwards. PrepareAppData uses the CLI to make
 * certificates, then writes a configuration file for one machine.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Dalvitec.OPC.Configuration;
using Grpc.Net.Client;

namespace Dalvitec.Tests;

/// <summary>
/// Runs the built CLI and service as a user does, against this machine's application data folder.
/// </summary>
public static class Programs
{
    public static readonly string AppDataPath = Dalvitec.OPC.App.AppDataPath;

    /// <summary>
    /// Goes up four levels from the test output folder and reuses its configuration folder name.
    /// For a base directory of …/tests/bin/Debug/net10.0/, trimming the slash and taking the
    /// parent's name gives "Debug", so the result is …/project/bin/Debug/net10.0/assembly.dll.
    /// </summary>
    private static string Output(string project, string assembly) =>
        Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", project, "bin",
            Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))!),
            "net10.0", assembly + ".dll");

    private static ProcessStartInfo Start(string dll, IEnumerable<string> args, Dictionary<string, string>? environment)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(dll);
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        // Set before the caller's variables, so a caller can still override either value.
        start.Environment["SENTRY_DSN"] = string.Empty;
        start.Environment["VBOX_USER_HOME"] = VirtualBoxHost.HomePath;
        foreach (var (name, value) in environment ?? new())
            start.Environment[name] = value;
        return start;
    }

    public static (int ExitCode, string Output) Cli(string[] args, Dictionary<string, string>? environment = null)
    {
        using var process = Process.Start(Start(Output("Dalvitec.OPC.ManagementCLI", "Dalvitec.OPC.ManagementCLI"), args, environment))!;
        // Both streams are read asynchronously before waiting, so a child that fills one pipe
        // cannot block while the other is waited on.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        // Standard output comes first, followed by standard error, in one string.
        return (process.ExitCode, output.Result + error.Result);
    }

    public static ObjectFileWriter<OptionsRoot> ConfigurationFile => new(Path.Combine(AppDataPath, "configuration.xml"));

    /// <summary>
    /// The service started on localhost:28443; stopped on dispose.
    /// </summary>
    public sealed class Service : IDisposable
    {
        private readonly Process process;

        public Service()
        {
            process = Process.Start(Start(Output("Dalvitec.OPC.ManagementService", "Dalvitec.OPC.ManagementService"), Array.Empty<string>(), null))!;
            var deadline = DateTime.UtcNow.AddSeconds(30);
            // Retries a TCP connect every 200 ms. The filter lets the SocketException escape once
            // 30 s have passed or the service process has exited.
            while (true)
            {
                try
                {
                    using var client = new TcpClient("localhost", 28443);
                    return;
                }
                catch (SocketException) when (DateTime.UtcNow < deadline && !process.HasExited)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public GrpcChannel Channel(bool withClientCertificate = true)
        {
            // Accepts any server certificate. The client certificate from client.pfx, opened with
            // no password, is added unless a test asks for a call without one.
            var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true };
            if (withClientCertificate)
                handler.ClientCertificates.Add(X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(AppDataPath, "client.pfx"), null));
            return GrpcChannel.ForAddress("https://localhost:28443", new GrpcChannelOptions { HttpHandler = handler });
        }

        public void Dispose()
        {
            // Kills child processes as well, so the port is free for the next service.
            process.Kill(entireProcessTree: true);
            process.WaitForExit();
            process.Dispose();
        }
    }

    /// <summary>
    /// Keeps the application data files as they were before a test, and puts them back after it.
    /// </summary>
    public sealed class AppDataSnapshot : IDisposable
    {
        private static readonly string[] FILES = { "configuration.xml", "client.pfx", "service.pfx", "state.xml" };
        /// <summary>
        /// A null value marks a file that did not exist before the test.
        /// </summary>
        private readonly Dictionary<string, byte[]?> saved;

        public AppDataSnapshot()
        {
            saved = FILES.ToDictionary(name => name, name =>
                File.Exists(Path.Combine(AppDataPath, name)) ? File.ReadAllBytes(Path.Combine(AppDataPath, name)) : null);
        }

        public void Dispose()
        {
            foreach (var (name, content) in saved)
            {
                var path = Path.Combine(AppDataPath, name);
                // A file the test created where none existed before is removed, and any other file
                // gets its old bytes back.
                if (content is null)
                    File.Delete(path);
                else
                    File.WriteAllBytes(path, content);
            }
        }
    }

    /// <summary>
    /// Certificates made by the CLI, and a configuration of the VirtualBox machine given, as the
    /// setup wizard saves it, with the controller stand-in's key as its secret.
    /// </summary>
    public static void PrepareAppData(string machineName)
    {
        // Certificates are generated before the configuration is written, so the service finds
        // both when it starts.
        Cli(new[] { "generate-server-certificate" });
        Cli(new[] { "generate-client-certificate" });
        var options = new OptionsRoot();
        options.Application.InitialSetupCompleted = true;
        options.Appliance.RuntimeType = ApplianceRuntimeType.VIRTUALBOX;
        options.Appliance.Name = machineName;
        options.Appliance.Secret = ControllerFixture.Key;
        options.Network.NetworkMode = NetworkMode.BRIDGED;
        ConfigurationFile.Write(options);
    }
}
