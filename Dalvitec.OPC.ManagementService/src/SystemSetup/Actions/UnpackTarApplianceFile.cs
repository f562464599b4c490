/*
 * On full installs with the VirtualBox runtime, extracts the appliance archive kept under the
 * common app-data storage path into the runtime's decompression directory. Progress reports show
 * the bytes extracted so far and the percentage read. The reader lives in a field only while Apply
 * runs, and the finally block disposes and clears it whether or not extraction succeeds. Revert
 * deletes the decompression directory and ignores it if it is already gone.
 */
using System.Threading;
using System.IO;
using SharpCompress.Archives;
using Dalvitec.OPC.ManagementService.SystemSetup.Contracts;
using Microsoft.Extensions.Options;
using Dalvitec.OPC.Configuration.Options;
using Dalvitec.OPC.Configuration;
using Serilog;
using SharpCompress.Common;
using SharpCompress.Readers;
using ByteSizeLib;

namespace Dalvitec.OPC.ManagementService.SystemSetup.Actions
{
    public class UnpackTarApplianceFile : BaseAction
    {
        private readonly IOptionsMonitor<ApplicationOptions> applicationOptions;
        private IReader? reader;

        public UnpackTarApplianceFile(IOptionsMonitor<ApplicationOptions> applicationOptions)
        {
            this.applicationOptions = applicationOptions;
        }

        public override int Priority => 50;

        public override bool ConvergeApplies(SetupContext context)
        {
            return context.ConvergeRequest.ConfigurationType == ConfigurationType.FULL_INSTALL
                && context.ApplianceRuntime.RuntimeType == ApplianceRuntimeType.VIRTUALBOX;
        }

        public override void Apply(SetupContext context, ISystemSetupRunner.ProgressChangeHandler progressChangeHandler, CancellationTokenSource cts)
        {
            var path = context.ApplianceRuntime.ApplianceDecompressionPath;
            // CreateDirectory does nothing if the directory already exists, so a rerun extracts
            // into the existing folder.
            Directory.CreateDirectory(path);

            // Path.Combine joins, for example, "/data" and "vm/appliance.tar" into
            // "/data/vm/appliance.tar"; an absolute second part would replace the first.
            var decompressImportFrom = Path.Combine(this.applicationOptions.CurrentValue.CommonAppDataStoragePath, context.ApplianceRuntime.ApplianceLocalFilePath);
            Log.Information("Decompressing {0} to {1}", decompressImportFrom, path);

            using (var stream = File.OpenRead(decompressImportFrom))
            {
                try
                {
                    // ReaderFactory picks a reader type by probing the stream's archive format.
                    reader = ReaderFactory.Open(stream);
                    reader.EntryExtractionProgress += (object? sender, ReaderExtractionEventArgs<IEntry> args) =>
                    {
                        // ReaderProgress can be null, and those events are skipped rather than
                        // reported.
                        if (args.ReaderProgress != null)
                        {
                            // ByteSize gives a readable size, so 1536 bytes shows as "1.5 KB".
                            var bytes = ByteSize.FromBytes(args.ReaderProgress.BytesTransferred).ToString();
                            var progress = args.ReaderProgress.PercentageRead;
                            progressChangeHandler($"Decompressing VM file ({bytes} extracted)", progress);
                        }
                    };

                    reader.WriteAllToDirectory(path, new ExtractionOptions()
                    {
                        ExtractFullPath = true,
                    });
                }
                finally
                {
                    // The null-conditional call handles the case where ReaderFactory.Open threw
                    // before the reader was assigned.
                    reader?.Dispose();
                    reader = null;
                }
            }
        }
        
        public override void Revert(SetupContext context, ISystemSetupRunner.ProgressChangeHandler progressChangeHandler, CancellationTokenSource cts)
        {
            progressChangeHandler("Cleaning up decompressed VM files", -1);
            try
            {
                var path = context.ApplianceRuntime.ApplianceDecompressionPath;
                // Recursive delete removes everything extracted, including subfolders.
                Directory.Delete(path, true);
            }
            catch (DirectoryNotFoundException)
            {
                // OPC could have blocked imports for whatever reason
            }
        }
    }
}
