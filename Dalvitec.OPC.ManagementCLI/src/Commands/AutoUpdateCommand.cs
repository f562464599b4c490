/*
 * Compares the running assembly's version with the version in a JSON update manifest. When the
 * manifest names a newer version, it downloads the installer the manifest points to, checks the
 * file's SHA-256 digest against the manifest's, and starts it. Handler takes its configuration
 * through the constructor and does all of its work in InvokeAsync. One HttpClient fetches both the
 * manifest and the installer. Failures return 1, most of them after a message on standard error.
 * An install that is already current returns 0 without downloading anything. A started installer
 * also returns 0, and the command does not wait for it.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using System.CommandLine.IO;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Dalvitec.OPC.ManagementCLI.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.VisualBasic.FileIO;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Dalvitec.OPC.ManagementCLI.Commands;

internal class AutoUpdateCommand : Command
{
    /// <summary>
    /// Default manifest location, used when no AutoUpdate:ManifestUrl value is configured.
    /// </summary>
    private const string MANIFEST_URL = "https://get.dalvitec.example/DalvitecInstaller.json";

    public AutoUpdateCommand()
        : base("auto-update", "Perform an automatic update")
    {
        // No arguments
    }

    public new class Handler : BaseCommandHandler
    {
        private readonly string manifestUrl;

        /// <summary>
        /// The setting AutoUpdate:ManifestUrl (for example the environment variable
        /// AutoUpdate__ManifestUrl) points the command at another manifest.
        /// </summary>
        public Handler(IConfiguration configuration)
        {
            // The configuration indexer yields null for a missing key, so ?? falls back to the
            // constant only in that case.
            manifestUrl = configuration["AutoUpdate:ManifestUrl"] ?? MANIFEST_URL;
        }

        public override async Task<int> InvokeAsync(InvocationContext context)
        {
            var client = new HttpClient();
            var manifestResponse = await client.GetAsync(manifestUrl);

            if (manifestResponse.IsSuccessStatusCode == false)
            {
                context.Console.Error.WriteLine($"Failed to get manifest file. Server returned status code: {manifestResponse.StatusCode}");
                return 1;
            }

            var manifestRaw = manifestResponse.Content.ReadAsStringAsync().Result;
            // The camel-case naming strategy maps the JSON keys version, url and sha256 onto the
            // UpdateManifest properties.
            var manifest = JsonConvert.DeserializeObject<UpdateManifest>(manifestRaw, new JsonSerializerSettings
            {
                ContractResolver = new DefaultContractResolver
                {
                    NamingStrategy = new CamelCaseNamingStrategy(),
                },
            });

            // Deserialisation yields null when the body is a JSON null or empty, rather than
            // throwing.
            if (manifest == null)
            {
                context.Console.Error.WriteLine($"Failed to deserialise JSON manifest from URL: {manifestUrl}");
                return 1;
            }

            try
            {
                var currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
                // Version.Parse throws on malformed or empty text, and the catch below turns that
                // into exit code 1.
                var latestVersion = Version.Parse(manifest.Version);

                // Version.Parse never returns null, so only a missing assembly version can reach
                // this branch.
                if (currentVersion is null || latestVersion is null)
                {
                    context.Console.Error.WriteLine($"Failed to parse current and/or latest version");
                    return 1;
                }

                context.Console.WriteLine($"Current version: {currentVersion}");
                context.Console.WriteLine($"Latest version: {latestVersion}");

                if (latestVersion <= currentVersion)
                {
                    context.Console.WriteLine("Installed version is equal to or greater than latest version.");
                    return 0;
                }
            }
            catch (Exception e)
            {
                context.Console.Error.WriteLine($"Failed to compare installed version with latest version: {e.Message}");
                return 1;
            }

            context.Console.WriteLine("Latest version is newer. Triggering update to latest version");

            context.Console.WriteLine("Downloading installer");

            var cts = new CancellationTokenSource();
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // instead of being buffered in memory first.
            var installerResponse = await client.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, cts.Token);

            if (installerResponse.IsSuccessStatusCode == false)
            {
                cts.Cancel();

                return 1;
            }

            // A fresh GUID name in the temp folder keeps separate runs from writing to the same
            // file.
            var installerFilePath = Path.Combine(SpecialDirectories.Temp, $"{Guid.NewGuid()}.exe");

            // Both streams are closed at the end of this block, so the file is complete before it
            // is reopened for hashing.
            await using (var sourceStream = installerResponse.Content.ReadAsStream(cts.Token))
            {
                await using var destinationStream = File.Create(installerFilePath);

                await sourceStream.CopyToAsync(destinationStream, cts.Token);
            }

            context.Console.WriteLine($"Checking SHA256 hashes");

            using (var sha256 = SHA256.Create())
            {
                await using (var stream = File.Open(installerFilePath, FileMode.Open))
                {
                    var hash = sha256.ComputeHash(stream);

                    var sb = new StringBuilder();

                    // Each byte becomes two lowercase hex digits, so a 32-byte digest gives 64
                    // characters; for example, byte 0x0A is written as "0a".
                    for (int i = 0; i < hash.Length; i++)
                    {
                        sb.Append(hash[i].ToString("x2"));
                    }

                    var actualHash = sb.ToString().ToLower();
                    // The expected value is lowercased too, so a manifest digest written in
                    // uppercase hex still matches.
                    var expectedHash = manifest.Sha256.ToLower();

                    context.Console.WriteLine($"Expected SHA256 hash: {expectedHash}");
                    context.Console.WriteLine($"Actual SHA256 hash: {actualHash}");

                    if (actualHash != expectedHash)
                    {
                        context.Console.Error.WriteLine("SHA256 hashes do not match.");
                        return 1;
                    }
                }
            }

            context.Console.WriteLine("Launching installer");

            // Spawn the installer
            var installerProcessInfo = new ProcessStartInfo
            {
                FileName = installerFilePath,
                Arguments = $"/install /quiet /norestart /log {Program.AppDataPath}\\dalvitec-installer.log",
                UseShellExecute = true,
                CreateNoWindow = true,
            };

            // Process.Start returns null when no new process was started, which is the only launch
            // failure checked here. Exit code 0 only means the installer was started, not that it
            // finished.
            var installerProcess = Process.Start(installerProcessInfo);

            if (installerProcess is null)
            {
                context.Console.Error.WriteLine("Failed to start installer process");
                return 1;
            }

            return 0;
        }
    }
}
