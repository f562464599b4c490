using System.Collections.Generic;
using Dalvitec.OPC.Configuration;
using Dalvitec.OPC.Configuration.Contracts;
using Dalvitec.OPC.ManagementService.Appliance.Contracts;
using Dalvitec.OPC.ManagementService.SystemSetup.Contracts;

namespace Dalvitec.OPC.ManagementService.SystemSetup;

/// <summary>
/// Holds the shared writers and status checker so callers supply only the actions, context and
/// handlers for each run.
/// </summary>
public class SystemSetupThreadFactory : ISystemSetupThreadFactory
{
    /// <summary>
    ///     Status checker object used to pause and resume any running background checks during the set up
    /// </summary>
    private readonly IStatusChecker statusChecker;

    /// <summary>
    ///     Configuration writer used to save the new configuration
    /// </summary>
    private readonly IObjectFileWriter<OptionsRoot> configurationWriter;

    /// <summary>
    ///     Setup state file writer used to record actions if a reboot is required to continue the processing.
    /// </summary>
    private readonly IObjectFileWriter<SetupState> stateFileWriter;

    public SystemSetupThreadFactory(IStatusChecker statusChecker, IObjectFileWriter<OptionsRoot> configurationFileWriter, IObjectFileWriter<SetupState> stateFileWriter)
    {
        this.statusChecker = statusChecker;
        configurationWriter = configurationFileWriter;
        this.stateFileWriter = stateFileWriter;
    }

    /// <summary>
    ///     Instantiates and returns a system setup thread instance.
    /// </summary>
    /// <param name="pendingActions">The code to execute all the actions to make the set up</param>
    /// <param name="context">Set up context used by the running actions.</param>
    /// <param name="statusChangeHandler">Handler used to trigger when the execution status of the set up process is changed</param>
    /// <param name="reportProgressHandler">Progress update handler used to report messages back to the web admin console</param>
    /// <returns>System set up instance.</returns>
    public ISystemSetupThread Create(List<IAction> pendingActions, SetupContext context, ISystemSetupRunner.StatusChangeHandler statusChangeHandler, ISystemSetupRunner.ProgressUpdateHandler reportProgressHandler)
    {
        // Starts a fresh run with no completed actions.
        return new SystemSetupThread(
            statusChecker,
            configurationWriter,
            stateFileWriter,
            pendingActions,
            context,
            statusChangeHandler,
            reportProgressHandler
        );
    }

    /// <summary>
    ///     Instantiates and returns a system setup thread instance. This set up will not start from the beginning.
    /// </summary>
    /// <param name="pendingActions">The code to execute all the actions to make the set up</param>
    /// <param name="completedActions">Action codes which are already executed before the reboot </param>
    /// <param name="context">Set up context used by the running actions.</param>
    /// <param name="statusChangeHandler">Handler used to trigger when the execution status of the set up process is changed</param>
    /// <param name="reportProgressHandler">Progress update handler used to report messages back to the web admin console</param>
    /// <returns>System set up instance.</returns>
    public ISystemSetupThread Create(List<IAction> pendingActions, List<IAction> completedActions, SetupContext context,
        ISystemSetupRunner.StatusChangeHandler statusChangeHandler, ISystemSetupRunner.ProgressUpdateHandler reportProgressHandler)
    {
        // Used to resume after a reboot. The completed actions are passed on so a later failure
        // can revert them too.
        return new SystemSetupThread(
            statusChecker,
            configurationWriter,
            stateFileWriter,
            pendingActions,
            completedActions,
            context,
            statusChangeHandler,
            reportProgressHandler
        );
    }
}
