/*
 * For a full install whose migration preference is DISABLE or MIGRATE, disables the previous
 * version held in the context. It has no Revert, so a rollback leaves that version disabled.
 */
using System.Threading;
using Dalvitec.OPC.ManagementService.SystemSetup.Contracts;

namespace Dalvitec.OPC.ManagementService.SystemSetup.Actions;

public class DisablePreviousVersion : BaseAction
{
    public override int Priority
    {
        get { return 30; }
    }

    public override bool ConvergeApplies(SetupContext context)
    {
        return context.ConvergeRequest.ConfigurationType == ConfigurationType.FULL_INSTALL &&
                (context.ConvergeRequest.MigrationPreference == MigrationPreference.DISABLE ||
                context.ConvergeRequest.MigrationPreference == MigrationPreference.MIGRATE);
    }

    public override void Apply(SetupContext context, ISystemSetupRunner.ProgressChangeHandler progressChangeHandler, CancellationTokenSource cts)
    {
        progressChangeHandler("Disabling previous version", -1);

        // With no previous version found, the step does nothing and succeeds.
        if (context.PreviousVersion != null)
        {
            context.PreviousVersion.Disable();
        }
    }
}
