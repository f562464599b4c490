/*
 * Deletes the VirtualBox appliance decompression directory after a full install, reporting
 * progress and logging the path it removes. A directory that is already gone is ignored, but any
 * other IO error propagates to the caller.
 */
using System.IO;
using System.Threading;
using Dalvitec.OPC.ManagementService.SystemSetup.Contracts;
using Dalvitec.OPC.Configuration;
using Serilog;

namespace Dalvitec.OPC.ManagementService.SystemSetup.Actions
{
    internal class PostImportCleanup : BaseAction
    {
        public override int Priority => 65;

        public override bool ConvergeApplies(SetupContext context)
        {
            return context.ConvergeRequest.ConfigurationType == ConfigurationType.FULL_INSTALL
                && context.ApplianceRuntime.RuntimeType == ApplianceRuntimeType.VIRTUALBOX;
        }

        public override void Apply(SetupContext context, ISystemSetupRunner.ProgressChangeHandler progressChangeHandler, CancellationTokenSource cts)
        {
            progressChangeHandler("Removing VM import temporary files", -1);
            try
            {
                var path = context.ApplianceRuntime.ApplianceDecompressionPath;
                Log.Information("Deleting decompression path: {0}", path);
                // The recursive flag removes the extracted contents too; without it, a non-empty
                // directory would throw an IOException.
                Directory.Delete(path, true);
            }
            catch (DirectoryNotFoundException)
            {
                // OPC could have blocked imports for whatever reason
            }
        }
    }
}
