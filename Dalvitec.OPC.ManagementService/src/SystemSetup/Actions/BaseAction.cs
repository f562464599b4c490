using System.Threading;
using Dalvitec.OPC.ManagementService.SystemSetup.Contracts;

namespace Dalvitec.OPC.ManagementService.SystemSetup.Actions;

/// <summary>
/// Lower priority numbers run first, and Revert runs in the reverse order. The default Revert does
/// nothing, so only actions that override it are undone in a rollback.
/// </summary>
public abstract class BaseAction : IAction
{
    /// <summary>
    ///     Gets the priority in which the action executes.
    /// </summary>
    public abstract int Priority { get; }

    /// <summary>
    ///     Determines whether this action applies to the converge request
    /// </summary>
    /// <param name="context">Setup context</param>
    /// <returns>True when the action should run for the request.</returns>
    public abstract bool ConvergeApplies(SetupContext context);

    /// <summary>
    ///     Apply the action.
    /// </summary>
    /// <param name="context">Setup context</param>
    /// <param name="progressChangeHandler">Callback function to report progress to the UI</param>
    /// <param name="cts">Cancellation token source signalled when the set up is cancelled</param>
    public abstract void Apply(SetupContext context, ISystemSetupRunner.ProgressChangeHandler progressChangeHandler, CancellationTokenSource cts);

    /// <summary>
    ///     Reverts any changes carried out by the apply action.
    /// </summary>
    /// <param name="context">Set up context</param>
    /// <param name="progressChangeHandler">Callback function to report progress to the UI</param>
    /// <param name="cts">Cancellation token source signalled when the set up is cancelled</param>
    public virtual void Revert(SetupContext context, ISystemSetupRunner.ProgressChangeHandler progressChangeHandler, CancellationTokenSource cts)
    {
        // Stub to allow method to be overriden if required
    }
}
