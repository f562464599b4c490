/*
 * Backs up the previous version to the context's migration backup path, but only for a full
 * install whose migration preference is MIGRATE. Revert deletes that path during a rollback.
 */
using System.IO;
using System.Threading;
using Dalvitec.OPC.ManagementService.SystemSetup.Contracts;

namespace Dalvitec.OPC.ManagementService.SystemSetup.Actions;

public class BackupPreviousVersion : BaseAction
{
    public override int Priority
    {
        get { return 20; }
    }

    public override bool ConvergeApplies(SetupContext context)
    {
        return context.ConvergeRequest.ConfigurationType == ConfigurationType.FULL_INSTALL &&
               context.ConvergeRequest.MigrationPreference == MigrationPreference.MIGRATE;
    }

    public override void Apply(SetupContext context, ISystemSetupRunner.ProgressChangeHandler progressChangeHandler, CancellationTokenSource cts)
    {
        // -1 reports the percentage as unknown.
        progressChangeHandler("Backing up previous Dalvitec version for migration", -1);

        // With no previous version found, nothing is written and the step still succeeds.
        if (context.PreviousVersion != null)
        {
            string savePath = context.MigrationBackupPath;
            context.PreviousVersion.Backup(savePath);
        }
    }

    public override void Revert(SetupContext context, ISystemSetupRunner.ProgressChangeHandler progressChangeHandler, CancellationTokenSource cts)
    {
        progressChangeHandler("Deleting previous version backup", -1);
        string savePath = context.MigrationBackupPath;
        // The setup thread marks an action completed before calling Apply, so this also runs when
        // Apply threw, whether or not a backup was written.
        File.Delete(savePath);
    }
}
