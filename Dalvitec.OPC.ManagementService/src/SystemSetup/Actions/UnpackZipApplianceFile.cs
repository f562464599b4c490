/*
 * Extracts the downloaded Hyper-V appliance zip into the runtime's decompression folder, but only
 * during a full install on Hyper-V, reporting progress after each file. Revert deletes that
 * folder. The archive path is the shared app-data storage folder joined with the runtime's local
 * file path.
 */
using System.IO;
using System.IO.Compression;
using System.Threading;
using Dalvitec.OPC.ManagementService.SystemSetup.Contracts;
using Microsoft.Extensions.Options;
using Dalvitec.OPC.Configuration.Options;
using Dalvitec.OPC.Configuration;
using Serilog;
using ByteSizeLib;

namespace Dalvitec.OPC.ManagementService.SystemSetup.Actions
{
    /// <summary>
    /// The zip counterpart of UnpackTarApplianceFile, for the Hyper-V download; also priority 50.
    /// </summary>
    public class UnpackZipApplianceFile : BaseAction
    {
        private readonly IOptionsMonitor<ApplicationOptions> applicationOptions;

        public UnpackZipApplianceFile(IOptionsMonitor<ApplicationOptions> applicationOptions)
        {
            this.applicationOptions = applicationOptions;
        }

        public override int Priority => 50;

        public override bool ConvergeApplies(SetupContext context)
        {
            return context.ConvergeRequest.ConfigurationType == ConfigurationType.FULL_INSTALL
                && context.ApplianceRuntime.RuntimeType == ApplianceRuntimeType.HYPERV;
        }

        public override void Apply(SetupContext context, ISystemSetupRunner.ProgressChangeHandler progressChangeHandler, CancellationTokenSource cts)
        {
            var path = context.ApplianceRuntime.ApplianceDecompressionPath;
            // Creates the whole folder chain and does nothing if it already exists, so a rerun
            // reuses the folder.
            Directory.CreateDirectory(path);

            // If ApplianceLocalFilePath is already absolute, Path.Combine returns it and the
            // storage path is dropped.
            var decompressImportFrom = Path.Combine(this.applicationOptions.CurrentValue.CommonAppDataStoragePath, context.ApplianceRuntime.ApplianceLocalFilePath);
            Log.Information("Decompressing {0} to {1}", decompressImportFrom, path);

            using var archive = ZipFile.OpenRead(decompressImportFrom);
            // Uncompressed total used as the percentage base; folder entries count zero.
            long totalBytes = archive.Entries.Sum(entry => entry.Length);
            long extractedBytes = 0;

            // Entries keep the archive's folder layout under the decompression path.
            foreach (var entry in archive.Entries)
            {
                var entryPath = Path.Combine(path, entry.FullName);
                // An entry with an empty Name is a folder entry, so empty folders are kept.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(entryPath);
                    continue;
                }

                // ExtractToFile does not create missing parent folders for nested files.
                Directory.CreateDirectory(Path.GetDirectoryName(entryPath)!);
                // Overwriting lets a repeated run replace files left by an earlier attempt.
                entry.ExtractToFile(entryPath, overwrite: true);

                extractedBytes += entry.Length;
                var bytes = ByteSize.FromBytes(extractedBytes).ToString();
                // For example, 1 GiB of 4 GiB extracted reports 25. An archive of only empty files
                // reports 100 rather than dividing by zero.
                progressChangeHandler($"Decompressing VM file ({bytes} extracted)", totalBytes == 0 ? 100 : 100f * extractedBytes / totalBytes);
            }
        }

        public override void Revert(SetupContext context, ISystemSetupRunner.ProgressChangeHandler progressChangeHandler, CancellationTokenSource cts)
        {
            // -1 marks the progress as unknown.
            progressChangeHandler("Cleaning up decompressed VM files", -1);
            try
            {
                // The recursive delete removes everything extracted, including subfolders.
                Directory.Delete(context.ApplianceRuntime.ApplianceDecompressionPath, true);
            }
            catch (DirectoryNotFoundException)
            {
                // Nothing was extracted
            }
        }
    }
}
