namespace Dalvitec.OPC.ManagementService.Appliance.Contracts;

public interface IStatusChecker : IDisposable
{
    /// <summary>
    /// Blocks the polling loop at its next pass until ResumeChecks is called.
    /// </summary>
    void PauseChecks();

    void ResumeChecks();

    /// <summary>
    /// Indicates a willingness to provide frequent appliance status updates.
    /// </summary>
    /// <remarks>Must be the last call before exiting a controller action.</remarks>
    void ApplyFrequentPolling();

    /// <summary>
    /// Indicates a diminished willingness to provide frequent appliance status updates.
    /// </summary>
    void ApplyInfrequentPolling();

    /// <summary>
    /// Asynchronously run the status check polling task.
    /// </summary>
    /// <returns>The asynchronous status check polling task.</returns>
    Task RunAsync();

    /// <summary>
    /// Cancel the status check polling task.
    /// </summary>
    void Stop();
}
