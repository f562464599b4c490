namespace Dalvitec.OPC.ManagementService.SystemSetup.Contracts;

/// <summary>
/// The thread that runs a converge and exposes its status.
/// </summary>
public interface ISystemSetupThread
{
    /// <summary>
    /// Gets a value indicating whether the system setup runner is alive.
    /// </summary>
    bool IsAlive { get; }

    /// <summary>
    /// Gets the execution status of the system setup runner.
    /// </summary>
    ExecutionStatus ExecutionStatus { get; }

    /// <summary>
    /// Starts the system setup runner.
    /// </summary>
    void Start();


    /// <summary>
    /// Cancels the system setup runner.
    /// </summary>
    void Cancel();
}
