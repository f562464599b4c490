/*
 * Starts and resumes system setups, each on a thread from the setup thread factory, and relays
 * that thread's status and progress to subscribers. StartConverge builds a context, keeps the
 * actions whose ConvergeApplies is true and sorts them by Priority. ResumeConverge instead
 * rebuilds the pending and completed action lists by full type name from the saved state file.
 * runLock serialises both, and the IsRunning check refuses a new run while the current thread is
 * alive.
 */
using Dalvitec.OPC.Appliance.Contracts;
using Dalvitec.OPC.Configuration.Contracts;
using Dalvitec.OPC.ManagementService.BroadcasterChannel.Contracts;
using Dalvitec.OPC.ManagementService.ProductDetection.Contracts;
using Dalvitec.OPC.ManagementService.SystemSetup.Contracts;
using Dalvitec.OPC.ManagementService.SystemSetup.Exceptions;
using Serilog;

namespace Dalvitec.OPC.ManagementService.SystemSetup;

/// <summary>
/// Runs one system setup at a time on a setup thread: the actions that apply to the request, in
/// order of priority. Its progress is broadcast to the status streams.
/// </summary>
public class SystemSetupRunner : ISystemSetupRunner, IBroadcastable<ProgressUpdate>
{
    /// <summary>
    /// Held around the IsRunning check and the thread start, so two callers cannot both pass the
    /// check and start two setups.
    /// </summary>
    private readonly object runLock = new();
    private readonly ISystemSetupThreadFactory systemSetupThreadFactory;
    private readonly IApplianceRuntimeFactory applianceRuntimeFactory;
    /// <summary>
    /// Every registered action, filtered per request or looked up by type name on resume.
    /// </summary>
    private readonly IEnumerable<IAction> actions;
    private readonly IObjectFileWriter<SetupState> setupStateFileWriter;
    private readonly IProductScanner productScanner;
    /// <summary>
    /// The latest setup thread, kept after it ends so IsRunning reads false and CancelConverge
    /// still reaches it.
    /// </summary>
    private ISystemSetupThread? thread;

    public SystemSetupRunner(
        ISystemSetupThreadFactory systemSetupThreadFactory,
        IApplianceRuntimeFactory applianceRuntimeFactory,
        IEnumerable<IAction> actions,
        IObjectFileWriter<SetupState> setupStateFileWriter,
        IProductScanner productScanner)
    {
        this.systemSetupThreadFactory = systemSetupThreadFactory;
        this.applianceRuntimeFactory = applianceRuntimeFactory;
        this.actions = actions;
        this.setupStateFileWriter = setupStateFileWriter;
        this.productScanner = productScanner;
    }

    public event ISystemSetupRunner.StatusChangeHandler? OnStatusChange;

    public event IBroadcastable<ProgressUpdate>.BroadcastHandler? Broadcast;

    public ExecutionStatus ExecutionStatus { get; private set; }

    /// <summary>
    /// False before any setup has started.
    /// </summary>
    public bool IsRunning => thread?.IsAlive == true;

    public void StartConverge(ConvergeRequest convergeRequest)
    {
        lock (runLock)
        {
            var context = CreateContext(convergeRequest);
            // OrderBy is stable, so actions of equal priority keep their registration order.
            var pendingActions = actions
                .Where(action => action.ConvergeApplies(context))
                .OrderBy(action => action.Priority)
                .ToList();
            Log.Information("Setup actions: {0}", string.Join(", ", pendingActions.Select(a => a.GetType().Name)));
            Run(systemSetupThreadFactory.Create(pendingActions, context, OnThreadStatusChange, OnThreadProgress));
        }
    }

    public void ResumeConverge()
    {
        lock (runLock)
        {
            // Checked before reading the state, because the read deletes the file and a refused
            // resume would otherwise lose it.
            if (IsRunning)
            {
                throw new AlreadyRunningException();
            }

            // The state is consumed by this read, so it cannot be replayed by a later resume.
            var state = setupStateFileWriter.Read(deleteFile: true);
            var context = CreateContext(state.ConvergeRequest);
            Run(systemSetupThreadFactory.Create(ActionsNamed(state.PendingActions), ActionsNamed(state.CompletedActions),
                context, OnThreadStatusChange, OnThreadProgress));
        }
    }

    public void CancelConverge()
    {
        // Does nothing when no setup has been started.
        thread?.Cancel();
    }

    /// <summary>
    /// Progress is pushed whether or not anyone listens, so subscriber changes need no action.
    /// </summary>
    public void SubscriberAdded() { }

    public void SubscriberRemoved() { }

    private SetupContext CreateContext(ConvergeRequest convergeRequest)
    {
        if (IsRunning)
        {
            throw new AlreadyRunningException();
        }

        // The configured runtime, or on a first install the one this host supports.
        var runtime = applianceRuntimeFactory.Runtime ?? applianceRuntimeFactory.Detect();
        return new SetupContext(convergeRequest, runtime, productScanner);
    }

    private void Run(ISystemSetupThread setupThread)
    {
        // Set before the thread starts, so a status read right after the call sees the new run.
        ExecutionStatus = ExecutionStatus.APPLYING;
        thread = setupThread;
        thread.Start();
    }

    private List<IAction> ActionsNamed(IEnumerable<string> names)
    {
        // First throws if a saved name matches no registered action; if a type is registered
        // twice, the first registration is used.
        return names.Select(name => actions.First(action => action.GetType().FullName == name)).ToList();
    }

    private void OnThreadStatusChange(ExecutionStatus status)
    {
        // Stored before the event fires, so handlers that read ExecutionStatus see the new value.
        ExecutionStatus = status;
        OnStatusChange?.Invoke(status);
    }

    private void OnThreadProgress(ProgressUpdate progressUpdate)
    {
        Broadcast?.Invoke(progressUpdate);
    }
}
