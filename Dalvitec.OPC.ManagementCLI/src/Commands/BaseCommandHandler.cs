using System.CommandLine.Invocation;

namespace Dalvitec.OPC.ManagementCLI.Commands;

/// <summary>
/// Adapts handlers to ICommandHandler, so subclasses implement only InvokeAsync.
/// </summary>
public abstract class BaseCommandHandler : ICommandHandler
{
    /// <summary>
    /// The blocking synchronous invoke method that will call the asynchronous
    /// version and wait for the task to finish.
    /// </summary>
    /// <param name="context">The parser context</param>
    /// <returns>The command execution result code. Zero is successful, non-zero is a failure</returns>
    public int Invoke(InvocationContext context)
    {
        var asyncMethod = InvokeAsync(context);

        // Blocks the calling thread until the task ends. A failure surfaces wrapped in an
        // AggregateException.
        asyncMethod.Wait();
        return asyncMethod.Result;
    }

    /// <summary>
    /// Run the command execution
    /// </summary>
    /// <param name="context">The command invocation context</param>
    /// <returns>A resulting <see cref="Task{TResult}"/> of an execution result code. Zero is successful, non-zero is a failure</returns>
    public abstract Task<int> InvokeAsync(InvocationContext context);
}
