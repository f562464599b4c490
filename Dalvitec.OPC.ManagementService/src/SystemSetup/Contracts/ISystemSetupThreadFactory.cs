namespace Dalvitec.OPC.ManagementService.SystemSetup.Contracts;

/// <summary>
/// Builds setup threads from pending actions, with an optional list of completed actions.
/// </summary>
public interface ISystemSetupThreadFactory
{
    /// <summary>
    /// Creates a new instance of <see cref="ISystemSetupThread"/> and initializes it with the specified parameters.
    /// </summary>
    /// <param name="pendingActions">A collection of actions pending execution.</param>
    /// <param name="context">The context in which the system setup runs.</param>
    /// <param name="statusChangeHandler">Delegate to handle status change events.</param>
    /// <param name="reportProgressHandler">Delegate to handle progress reports.</param>
    /// <returns>A new instance of <see cref="ISystemSetupThread"/> initialized with the specified parameters.</returns>
    ISystemSetupThread Create(
        List<IAction> pendingActions,
        SetupContext context,
        ISystemSetupRunner.StatusChangeHandler statusChangeHandler,
        ISystemSetupRunner.ProgressUpdateHandler reportProgressHandler);

    /// <summary>
    /// Creates a new instance of the <see cref="ISystemSetupThread"/> with the specified actions, context, and event handlers.
    /// </summary>
    /// <param name="pendingActions">List of pending actions to be processed.</param>
    /// <param name="completedActions">List of already completed actions.</param>
    /// <param name="context">The setup context.</param>
    /// <param name="statusChangeHandler">Handler for status changes.</param>
    /// <param name="reportProgressHandler">Handler for progress updates.</param>
    /// <returns>A new instance of the <see cref="ISystemSetupThread"/> interface.</returns>
    ISystemSetupThread Create(
        List<IAction> pendingActions,
        List<IAction> completedActions,
        SetupContext context,
        ISystemSetupRunner.StatusChangeHandler statusChangeHandler,
        ISystemSetupRunner.ProgressUpdateHandler reportProgressHandler);
}
