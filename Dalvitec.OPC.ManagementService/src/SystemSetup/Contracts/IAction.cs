namespace Dalvitec.OPC.ManagementService.SystemSetup.Contracts;

/// <summary>
/// An action is a basic unit of operation that will modify the system.
/// </summary>
public interface IAction
{
    /// <summary>
    /// Indicates where an action should take place in the order of actions required to reach a given desired state.
    /// </summary>
    int Priority { get; }

    /// <summary>
    /// Determines whether an action can converge the current state to the desired state.
    /// </summary>
    /// <param name="context">The context of the system setup.</param>
    /// <returns>True if the action converges the current state to the desired state, otherwise false.</returns>
    bool ConvergeApplies(SetupContext context);

    /// <summary>
    /// Performs the operations required to converge the current state to the desired state.
    /// </summary>
    /// <param name="context">The context of the system setup.</param>
    /// <param name="progressChangeHandler">Reports progress on the action back to the action runner.</param>
    /// <param name="cts">The order to cancel the action's execution.</param>
    void Apply(SetupContext context, ISystemSetupRunner.ProgressChangeHandler progressChangeHandler, CancellationTokenSource cts);

    /// <summary>
    /// Performs the operations required to revert an action that has already been applied.
    /// </summary>
    /// <param name="context">The context of the system setup.</param>
    /// <param name="progressChangeHandler">Reports progress on the action back to the action runner.</param>
    /// <param name="cts">The order to cancel the action's execution.</param>
    void Revert(SetupContext context, ISystemSetupRunner.ProgressChangeHandler progressChangeHandler, CancellationTokenSource cts);
}
