using System;
using System.Collections.Generic;
using System.Threading;
using Dalvitec.OPC.Appliance.Contracts;
using Dalvitec.OPC.Configuration;
using Dalvitec.OPC.Configuration.Contracts;
using Dalvitec.OPC.ManagementService.Appliance.Contracts;
using Dalvitec.OPC.ManagementService.SystemSetup.Contracts;
using Dalvitec.OPC.ManagementService.SystemSetup.Exceptions;
using Serilog;

namespace Dalvitec.OPC.ManagementService.SystemSetup;

/// <summary>
/// Runs the pending actions one at a time on its own thread, and on any failure reverts them in
/// reverse order. Action lists are changed only on that thread.
/// </summary>
public class SystemSetupThread : ISystemSetupThread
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

    /// <summary>
    ///     Internal thread that will perform the set up tasks.
    /// </summary>
    private readonly Thread systemSetupThread;

    /// <summary>
    ///     Set up context used by the running actions.
    /// </summary>
    private readonly SetupContext context;

    /// <summary>
    ///     Handler used to trigger when the execution status of the set up process is changed
    /// </summary>
    private readonly ISystemSetupRunner.StatusChangeHandler statusChangeHandler;

    /// <summary>
    ///     Progress update handler used to report messages back to the web admin console
    /// </summary>
    private readonly ISystemSetupRunner.ProgressUpdateHandler reportProgressHandler;

    /// <summary>
    ///     Total number of tasks required to complete the set up
    /// </summary>
    private readonly int totalTasks;

    /// <summary>
    ///     The code to execute all the actions to make the set up
    /// </summary>
    private List<IAction> pendingActions;

    /// <summary>
    ///     Actions that have already been executed, kept so they can be recorded across a reboot or reverted.
    /// </summary>
    private List<IAction> completedActions = [];

    /// <summary>
    ///     The action currently being applied or reverted
    /// </summary>
    private IAction? currentAction;

    /// <summary>
    ///     The current execution status of the set up.
    /// </summary>
    private ExecutionStatus executionStatus;

    /// <summary>
    ///     Flag used to record if the cancellation has been issued.
    /// </summary>
    private bool cancellationRequested;

    /// <summary>
    ///     Initializes a new instance of the <see cref="SystemSetupThread" /> class.
    /// </summary>
    /// <param name="statusChecker">Status checker object used to pause and resume any running background checks during the set up</param>
    /// <param name="configurationWriter">Configuration writer used to save the new configuration</param>
    /// <param name="stateFileWriter">Setup state file writer used to record actions if a reboot is required to continue the processing.</param>
    /// <param name="pendingActions">The code to execute all the actions to make the set up</param>
    /// <param name="context">Set up context used by the running actions.</param>
    /// <param name="statusChangeHandler">Handler used to trigger when the execution status of the set up process is changed</param>
    /// <param name="reportProgressHandler">Progress update handler used to report messages back to the web admin console</param>
    public SystemSetupThread(
        IStatusChecker statusChecker,
        IObjectFileWriter<OptionsRoot> configurationWriter,
        IObjectFileWriter<SetupState> stateFileWriter,
        List<IAction> pendingActions,
        SetupContext context,
        ISystemSetupRunner.StatusChangeHandler statusChangeHandler,
        ISystemSetupRunner.ProgressUpdateHandler reportProgressHandler)
    {
        systemSetupThread = new Thread(RunThread);

        this.statusChecker = statusChecker;
        this.configurationWriter = configurationWriter;
        this.stateFileWriter = stateFileWriter;
        this.pendingActions = pendingActions;
        this.context = context;
        this.statusChangeHandler = statusChangeHandler;
        this.reportProgressHandler = reportProgressHandler;

        // Fixed at construction so progress totals stay the same as actions move from pending to
        // completed. A resumed run adds the actions completed before the reboot.
        totalTasks = this.pendingActions.Count;
    }

    /// <summary>
    ///     Initializes a new instance of the <see cref="SystemSetupThread" /> class.
    /// </summary>
    /// <param name="statusChecker">Status checker object used to pause and resume any running background checks during the set up</param>
    /// <param name="configurationWriter">Configuration writer used to save the new configuration</param>
    /// <param name="stateFileWriter">Setup state file writer used to record actions if a reboot is required to continue the processing.</param>
    /// <param name="pendingActions">The code to execute all the actions to make the set up</param>
    /// <param name="completedActions">Action codes which are already executed before the reboot </param>
    /// <param name="context">Set up context used by the running actions.</param>
    /// <param name="statusChangeHandler">Handler used to trigger when the execution status of the set up process is changed</param>
    /// <param name="reportProgressHandler">Progress update handler used to report messages back to the web admin console</param>
    public SystemSetupThread(
        IStatusChecker statusChecker,
        IObjectFileWriter<OptionsRoot> configurationWriter,
        IObjectFileWriter<SetupState> stateFileWriter,
        List<IAction> pendingActions,
        List<IAction> completedActions,
        SetupContext context,
        ISystemSetupRunner.StatusChangeHandler statusChangeHandler,
        ISystemSetupRunner.ProgressUpdateHandler reportProgressHandler)
        : this(
            statusChecker,
            configurationWriter,
            stateFileWriter,
            pendingActions,
            context,
            statusChangeHandler,
            reportProgressHandler
        )
    {
        // Replaces the empty list set by the chained constructor, so a resumed run can still
        // revert actions applied before the reboot.
        this.completedActions = completedActions;
        totalTasks += completedActions.Count;
    }

    /// <summary>
    ///     Event handler for the cancellation request handler event.
    /// </summary>
    private event CancellationRequestHandler? RequestCancellation;

    /// <summary>
    ///     Cancellation request handler delegated used within this class for the cancellation requested event.
    /// </summary>
    private delegate void CancellationRequestHandler();

    /// <summary>
    ///     Gets a value indicating whether this instance is alive.
    /// </summary>
    public bool IsAlive
    {
        // Stays false until Start has been called.
        get { return systemSetupThread.IsAlive; }
    }


    /// <summary>
    ///     Gets or sets the execution status of the system set up
    /// </summary>
    public ExecutionStatus ExecutionStatus
    {
        get { return executionStatus; }
        set
        {
            executionStatus = value;
            // Every status change is pushed to the handler at once, including the short-lived
            // ROLLING_BACK and ABORTING states.
            statusChangeHandler?.Invoke(value);
        }
    }

    /// <summary>
    ///     Starts this instance.
    /// </summary>
    public void Start()
    {
        systemSetupThread.Start();
    }

    /// <summary>
    /// Sets the flag for the loop check between actions and also signals the token of any action
    /// now running. Calling it before Start only sets the flag.
    /// </summary>
    public void Cancel()
    {
        cancellationRequested = true;
        RequestCancellation?.Invoke();
    }

    /// <summary>
    ///     Main process executed by the internal thread.
    /// </summary>
    private void RunThread()
    {
        // Checks are paused only after APPLYING has been raised, and the finally block always
        // resumes them, including after a failed revert.
        ExecutionStatus = ExecutionStatus.APPLYING;
        try
        {
            statusChecker.PauseChecks();

            ExecutionStatus result = ApplyActions();

            switch (result)
            {
                // The state is written before the status becomes PENDING_REBOOT, so a reboot
                // started by a listener finds the remaining and finished action names on disk.
                case ExecutionStatus.PENDING_REBOOT:
                    List<string> pendingActionNames = ActionsToNameList(pendingActions);
                    List<string> completedActionNames = ActionsToNameList(completedActions);

                    SetupState? newState = new SetupState
                    {
                        ConvergeRequest = context.ConvergeRequest,
                        PendingActions = pendingActionNames,
                        CompletedActions = completedActionNames
                    };

                    stateFileWriter.Write(newState);
                    Log.Debug("System setup requires reboot to continue.");
                    break;

                // The configuration is written only once every action has been applied. If the
                // write throws, the catch below reverts all of the applied actions.
                case ExecutionStatus.COMPLETED:
                    // A reconfigure keeps the appliance that is configured.
                    OptionsRoot options = context.ToOptionsRoot(
                        context.ConvergeRequest.ConfigurationType == ConfigurationType.RECONFIGURE_ONLY ? configurationWriter.Read().Appliance : null);
                    configurationWriter.Write(options);
                    Log.Debug("System setup completed successfully.");
                    break;

                default:
                    throw new Exception("Invalid execution status returned.");
            }

            // A failure to write either file skips this line and goes to the rollback below.
            ExecutionStatus = result;
        }
        catch (Exception e)
        {
            // A RollbackException from cancellation takes this same path as a real failure.
            ExecutionStatus = ExecutionStatus.ROLLING_BACK;

            try
            {
                Log.Error(e, "System setup abort requested.");
                RevertActions();
                ExecutionStatus = ExecutionStatus.ROLLED_BACK;
            }
            catch (Exception e2)
            {
                // ABORTING is raised and then replaced straight away by ABORTED, so listeners see
                // both states in order.
                ExecutionStatus = ExecutionStatus.ABORTING;
                Log.Error(e2, "Unhandled exception thrown when reverting setup");
                ExecutionStatus = ExecutionStatus.ABORTED;
            }
        }
        finally
        {
            statusChecker.ResumeChecks();
        }
    }

    /// <summary>
    ///     Applies all the actions in the pending actions list.
    /// </summary>
    /// <returns>Execution status of the system set up.</returns>
    /// <exception cref="RollbackException">Thrown when cancellation has been requested.</exception>
    private ExecutionStatus ApplyActions()
    {
        using CancellationTokenSource cts = new CancellationTokenSource();
        // Bridges Cancel to a token source that lives only for this pass, so a cancel after the
        // pass ends reaches no disposed source.
        CancellationRequestHandler handler = delegate
        {
            Log.Information("Triggering cancellation request on cts during action apply");
            cts?.Cancel();
        };

        try
        {
            RequestCancellation += handler;

            while (pendingActions.Count > 0)
            {
                // Cancellation is checked before each action and after the last. An action
                // already running stops only if it watches the token.
                if (cancellationRequested)
                {
                    throw new RollbackException();
                }

                // The action is moved to the completed list before Apply runs, so an action that
                // throws part way through is still reverted.
                currentAction = pendingActions[0];
                pendingActions.RemoveAt(0);
                completedActions.Add(currentAction);

                Log.Information("Applying action {0}", currentAction.GetType().FullName);
                currentAction.Apply(context, ReportProgress, cts);

                // Stops after the action that asked for a reboot. The remaining actions stay in
                // the pending list to be saved and resumed later.
                if (context.RequiresReboot)
                {
                    return ExecutionStatus.PENDING_REBOOT;
                }
            }

            if (cancellationRequested)
            {
                throw new RollbackException();
            }
        }
        finally
        {
            RequestCancellation -= handler;
        }

        return ExecutionStatus.COMPLETED;
    }

    /// <summary>
    ///     Reverts any actions taken during the apply process.
    /// </summary>
    private void RevertActions()
    {
        using CancellationTokenSource cts = new CancellationTokenSource();
        CancellationRequestHandler handler = delegate
        {
            Log.Information("Triggering cancellation request on cts during action revert");
            cts?.Cancel();
        };

        try
        {
            RequestCancellation += handler;
            // Reversed in place, so the last action applied is reverted first.
            completedActions.Reverse();

            // The reversed list is reused as the work queue. Reverted actions are collected in a
            // fresh list, so progress counts start again from 1.
            pendingActions = completedActions;
            completedActions = [];

            // Cancellation is not checked here, so every completed action is reverted. The first
            // Revert that throws stops the loop and leaves the rest unreverted.
            while (pendingActions.Count > 0)
            {
                currentAction = pendingActions[0];
                pendingActions.RemoveAt(0);
                completedActions.Add(currentAction);

                Log.Information("Reverting action {0}", currentAction.GetType().FullName);
                currentAction.Revert(context, ReportProgress, cts);
            }
        }
        finally
        {
            RequestCancellation -= handler;
        }
    }

    /// <summary>
    ///     Extract the names from all the given actions.
    /// </summary>
    /// <param name="actions">Actions to extract names from.</param>
    /// <returns>Full type names of the given actions.</returns>
    /// <exception cref="Exception">Type name extraction failed.</exception>
    private List<string> ActionsToNameList(IEnumerable<IAction> actions)
    {
        List<string> actionNames = [];

        foreach (IAction action in actions)
        {
            // FullName is null only for generic parameters and some open generic types. Such a
            // name could not be restored after a reboot, so it fails the state write.
            string? fullName = action.GetType().FullName;
            if (fullName == null)
            {
                throw new Exception("The actions full name must not be null");
            }

            actionNames.Add(fullName);
        }

        return actionNames;
    }

    /// <summary>
    ///     Reports progress back to the web console.
    /// </summary>
    /// <param name="message">Status message to be displayed</param>
    /// <param name="percentage">Completion percentage of the current task, or -1 when unknown</param>
    private void ReportProgress(string message, float percentage = -1)
    {
        // Step numbers are 1-based: with 5 tasks and 2 completed it reports step 3 of 5; the
        // action running is already in the completed list, so the count is its step. The
        // percentage is rounded to 2 places, so 37.456 becomes 37.46. The cast to decimal throws
        // OverflowException for NaN or infinity. Progress reported while rolling back says so.
        reportProgressHandler?.Invoke(new ProgressUpdate(totalTasks, completedActions.Count, message, (float)Math.Round((decimal)percentage, 2), executionStatus == ExecutionStatus.ROLLING_BACK));
    }
}
