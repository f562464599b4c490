namespace Dalvitec.OPC.ManagementService.SystemSetup.Contracts;

public interface ISystemSetupRunner
{
    /// <summary>
    /// Delegate to handle progress updates.
    /// </summary>
    /// <remarks>
    /// Handles the percentage of completion and a  status message.
    /// </remarks>
    public delegate void ProgressUpdateHandler(ProgressUpdate progressUpdate);

    /// <summary>
    /// The percentage defaults to -1, which lets a message be sent without a percentage.
    /// </summary>
    public delegate void ProgressChangeHandler(string message, float percentage = -1.0f);

    /// <summary>
    /// Delegate to handle status updates.
    /// </summary>
    /// <remarks>
    /// Handles the converge and revert status of the setup.
    /// </remarks>
    public delegate void StatusChangeHandler(ExecutionStatus status);
    /// <summary>
    /// Raised when ExecutionStatus changes.
    /// </summary>
    event StatusChangeHandler OnStatusChange;

    /// <summary>
    /// Gets the execution status of the system setup runner.
    /// </summary>    
    ExecutionStatus ExecutionStatus { get; }

    /// <summary>
    /// Gets a value indicating whether the system setup runner is running.
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    /// Begins applying the request.
    /// </summary>
    void StartConverge(ConvergeRequest convergeRequest);

    /// <summary>
    /// Continues a converge that stopped part way through.
    /// </summary>
    void ResumeConverge();

    /// <summary>
    /// Cancels the execution of the system setup runner.
    /// </summary>
    void CancelConverge();
}
