using System.Threading;
using Dalvitec.OPC.Configuration.Options;
using Dalvitec.OPC.ManagementService.SystemSetup.Contracts;
using Microsoft.Extensions.Options;
using Serilog;

namespace Dalvitec.OPC.ManagementService.SystemSetup.Actions;

/// <summary>
/// Priority 80 puts it before GenerateUserDataISO at 100 on reconfigure, so the old disc is
/// unmounted before the new one is mounted. It has no Revert, so a rollback does not remount the
/// old disc.
/// </summary>
public class DetachUserDataISO : BaseAction
{
    private readonly IOptionsMonitor<ApplicationOptions> applicationOptions;

    private readonly IOptionsMonitor<ApplianceOptions> applianceOptions;

    public DetachUserDataISO(IOptionsMonitor<ApplicationOptions> applicationOptions, IOptionsMonitor<ApplianceOptions> applianceOptions)
    {
        this.applicationOptions = applicationOptions;
        this.applianceOptions = applianceOptions;
    }

    /// <summary>
    ///     Gets the priority in which the action executes.
    /// </summary>
    public override int Priority
    {
        get { return 80; }
    }

    public override bool ConvergeApplies(SetupContext context)
    {
        return context.ConvergeRequest.ConfigurationType == ConfigurationType.RECONFIGURE_ONLY;
    }

    /// <summary>
    ///     Apply the action.
    /// </summary>
    /// <param name="context">Setup context</param>
    /// <param name="progressChangeHandler">Callback function to report progress to the UI</param>
    /// <param name="cts">Cancellation token source signalled when the set up is cancelled</param>
    public override void Apply(SetupContext context, ISystemSetupRunner.ProgressChangeHandler progressChangeHandler, CancellationTokenSource cts)
    {
        // Needs a machine and a configured user data path, or it throws.
        context.ApplianceMachine!.UnmountUserData(applianceOptions.CurrentValue.UserDataPath!);
    }
}
