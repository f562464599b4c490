using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Dalvitec.OPC.Configuration;
using Xunit;

namespace Dalvitec.Tests.ManagementCLI;

[Collection("Machine")]
public class ManagementCLITests
{
    private static string AppData(string name) => Path.Combine(Programs.AppDataPath, name);

    [Fact]
    public void CleanDeletesTheListedFilesAndSaysSo()
    {
        using var snapshot = new Programs.AppDataSnapshot();
        // A state file and a directory named like an appliance image are created so that clean has
        // both a file and a directory to remove.
        File.WriteAllText(AppData("state.xml"), "<SetupState />");
        Directory.CreateDirectory(AppData("dalvitec-virtualbox.ova"));
        File.WriteAllText(AppData("dalvitec-virtualbox.ova/disk.vmdk"), "disk");

        var (exitCode, output) = Programs.Cli(new[] { "clean" });

        Assert.Equal(0, exitCode);
        Assert.Contains($" - Deleting file {AppData("state.xml")}", output);
        Assert.Contains($" - Deleting directory {AppData("dalvitec-virtualbox.ova")}", output);
        Assert.Contains(" - All files removed", output);
        Assert.False(File.Exists(AppData("state.xml")));
        Assert.False(Directory.Exists(AppData("dalvitec-virtualbox.ova")));
        // configuration.xml is not created here, yet it must still exist afterwards, so clean
        // leaves the configuration in place.
        Assert.True(File.Exists(AppData("configuration.xml")));
    }

    /// <summary>
    /// Values are pasted into the XML unescaped, so keys and values must not contain quotes,
    /// ampersands or angle brackets.
    /// </summary>
    private static string LegacyFile(params (string Key, string Value)[] settings)
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "<?xml version=\"1.0\"?><configuration><appSettings>"
            + string.Concat(settings.Select(s => $"<add key=\"{s.Key}\" value=\"{s.Value}\" />"))
            + "</appSettings></configuration>");
        return path;
    }

    [Fact]
    public void ImportLegacyConfigWritesTheConfigurationAndFailsOnAMissingKey()
    {
        using var snapshot = new Programs.AppDataSnapshot();
        // "Hyper-V" must map to HYPERV with the fixed Hyper-V VMPath. An IP address must give
        // BRIDGED mode with a STATIC allocation, and the token must become the appliance secret.
        var legacy = LegacyFile(("Hypervisor", "Hyper-V"), ("VM Name", "Dalvitec Legacy"),
            ("Authentication Token", "legacy-token"), ("VM Ip Address", "192.0.2.44"));

        Assert.Equal(0, Programs.Cli(new[] { "import-legacy-config", legacy }).ExitCode);

        var options = Programs.ConfigurationFile.Read();
        Assert.True(options.Application.InitialSetupCompleted);
        Assert.Equal(ApplianceRuntimeType.HYPERV, options.Appliance.RuntimeType);
        Assert.Equal(@"C:\Dalvitec On-Premise\dalvitec-hyperv", options.Appliance.VMPath);
        Assert.Equal("Dalvitec Legacy", options.Appliance.Name);
        Assert.Equal("legacy-token", options.Appliance.Secret);
        Assert.Equal(NetworkMode.BRIDGED, options.Network.NetworkMode);
        Assert.Equal(IPAllocationStrategy.STATIC, options.Network.IPAllocationStrategy);
        Assert.Equal("192.0.2.44", options.Network.IPAddress);

        // This file lacks the token and the IP address, so the import must fail; a path that does
        // not exist must fail too.
        var incomplete = LegacyFile(("Hypervisor", "VirtualBox"), ("VM Name", "Dalvitec Legacy"));
        Assert.NotEqual(0, Programs.Cli(new[] { "import-legacy-config", incomplete }).ExitCode);
        Assert.NotEqual(0, Programs.Cli(new[] { "import-legacy-config", "/no/such/file" }).ExitCode);
    }

    [Fact]
    public void ShowConfigPrintsTheRuntimeAndRejectsAnUnknownOption()
    {
        using var snapshot = new Programs.AppDataSnapshot();
        Programs.PrepareAppData("Dalvitec");

        // Option names are lower case without separators: "applianceruntime" is accepted, and the
        // hyphenated form exits with 1.
        var shown = Programs.Cli(new[] { "show-config", "applianceruntime" });
        var unknown = Programs.Cli(new[] { "show-config", "appliance-runtime" });

        Assert.Equal((0, "VIRTUALBOX"), (shown.ExitCode, shown.Output.Trim()));
        Assert.Equal(1, unknown.ExitCode);
        Assert.Contains("The config option is invalid", unknown.Output);
    }

    [Fact]
    public void GenerateCertificatesWriteLoadablePfxFiles()
    {
        using var snapshot = new Programs.AppDataSnapshot();
        // The old files are removed first so that the commands are seen to create the files rather
        // than keep existing ones.
        File.Delete(AppData("client.pfx"));
        File.Delete(AppData("service.pfx"));

        Assert.Equal(0, Programs.Cli(new[] { "generate-client-certificate" }).ExitCode);
        Assert.Equal(0, Programs.Cli(new[] { "generate-server-certificate" }).ExitCode);

        using var client = X509CertificateLoader.LoadPkcs12FromFile(AppData("client.pfx"), null);
        using var server = X509CertificateLoader.LoadPkcs12FromFile(AppData("service.pfx"), null);
        Assert.True(client.HasPrivateKey && server.HasPrivateKey);
        Assert.True(server.MatchesHostname("localhost"));
    }

    [Fact]
    public void RemoveVMWithNoRuntimeConfiguredExitsWithoutCallingTheService()
    {
        using var snapshot = new Programs.AppDataSnapshot();
        // A default OptionsRoot sets no runtime, so remove-vm must finish with exit code 0 without
        // unregistering anything.
        Programs.ConfigurationFile.Write(new OptionsRoot());

        var (exitCode, output) = Programs.Cli(new[] { "remove-vm", "--files" });

        Assert.Equal(0, exitCode);
        Assert.DoesNotContain("Unregistering VM", output);
    }

    [Fact]
    public void RemoveVMReachesTheServicesDeleteAppliance()
    {
        using var snapshot = new Programs.AppDataSnapshot();
        var machine = VirtualBoxHost.RegisterMachine();
        Programs.PrepareAppData(machine);
        using var service = new Programs.Service();

        var (exitCode, output) = Programs.Cli(new[] { "remove-vm", "--files", "--network" });

        Assert.Equal(0, exitCode);
        Assert.Contains("Unregistering VM", output);
        Assert.Null(VirtualBoxHost.Machine(machine));
    }

    /// <summary>
    /// Serves a manifest and an installer on 127.0.0.1, where AutoUpdate:ManifestUrl points.
    /// </summary>
    private static (int ExitCode, string Output) AutoUpdate(string version, string sha256)
    {
        using var listener = new HttpListener();
        // Random.Next excludes its upper bound, so the port is between 40000 and 49999.
        var port = Random.Shared.Next(40000, 50000);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var installer = "installer"u8.ToArray();
        var serving = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once the listener is stopped below, which ends the
                // serving loop.
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                // /manifest.json returns the manifest, which points its url back at this server;
                // any other path returns the installer bytes.
                var body = context.Request.Url!.AbsolutePath == "/manifest.json"
                    ? System.Text.Encoding.UTF8.GetBytes($"{{\"version\":\"{version}\",\"url\":\"http://127.0.0.1:{port}/installer.exe\",\"sha256\":\"{sha256}\"}}")
                    : installer;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });

        // The environment variable's double underscore is read by .NET configuration as the
        // "AutoUpdate:ManifestUrl" key.
        var result = Programs.Cli(new[] { "auto-update" },
            new() { ["AutoUpdate__ManifestUrl"] = $"http://127.0.0.1:{port}/manifest.json" });
        listener.Stop();
        return result;
    }

    [Fact]
    public void AutoUpdateReportsUpToDateAndRefusesADownloadWithTheWrongHash()
    {
        var upToDate = AutoUpdate("0.9.0", "00");
        Assert.Equal(0, upToDate.ExitCode);
        Assert.Contains("Installed version is equal to or greater than latest version.", upToDate.Output);

        // The manifest carries the SHA-256 of "other", while the server sends "installer", so the
        // downloaded file's hash cannot match and the command exits with 1.
        var wrongHash = AutoUpdate("99.0.0", Convert.ToHexString(SHA256.HashData("other"u8.ToArray())));
        Assert.Equal(1, wrongHash.ExitCode);
        Assert.Contains("Latest version is newer.", wrongHash.Output);
        Assert.Contains("SHA256 hashes do not match.", wrongHash.Output);
    }
}
