/*
 * Uploads a migration backup file to the appliance's REST API and starts an instance import,
 * forwarding upload percentages and import messages to the setup progress handler. It runs only
 * for full installs that chose to migrate, and it does nothing when no file exists at
 * context.MigrationBackupPath. The client is built from context.IPAddress, which LaunchAppliance
 * sets only after the appliance reports ready.
 */
using System.IO;
using System.Threading;
using Dalvitec.OPC.ManagementService.SystemSetup.Contracts;
using Microsoft.Extensions.Options;
using Dalvitec.OPC.Appliance.Contracts;

using Dalvitec.OPC.Configuration.Options;
using Serilog;
using Dalvitec.OPC.Configuration;
using Dalvitec.OPC.RestClient;

namespace Dalvitec.OPC.ManagementService.SystemSetup.Actions
{
    public class ImportInstanceBackup : BaseAction
    {
        public override int Priority => 120;

        public override bool ConvergeApplies(SetupContext context)
        {
            return context.ConvergeRequest.ConfigurationType == ConfigurationType.FULL_INSTALL
                && context.ConvergeRequest.MigrationPreference == MigrationPreference.MIGRATE;
        }

        public override void Apply(SetupContext context, ISystemSetupRunner.ProgressChangeHandler progressChangeHandler, CancellationTokenSource cts)
        {
            // A missing backup file is not an error: the action returns before reporting any
            // progress.
            if (!File.Exists(context.MigrationBackupPath))
            {
                return;
            }

            progressChangeHandler("Importing Dalvitec backup", -1);
            Thread.Sleep(10000); // The API isnt ready 
            var client = new Client(context.IPAddress, context.ConvergeRequest.ApplianceAPISecret);

            string importId = client.GenerateImportId();
            var import = client.ImportInstance(importId, "helpdesk", context.MigrationBackupPath);

            import.UploadProgress += (percent) =>
            {
                progressChangeHandler("Uploading Dalvitec backup for migration", (float)percent);
            };

            import.ImportProgress += (message) =>
            {
                // Import messages carry no percentage, so -1 is passed, as in the other
                // message-only calls.
                progressChangeHandler(message, -1);
            };

            var result = import.Start();
        }
    }
}
