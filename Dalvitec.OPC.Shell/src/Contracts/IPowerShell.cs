namespace Dalvitec.OPC.Shell.Contracts;

/// <summary>
/// Runs PowerShell commands in process. With throwOnError false, errors the command writes are
/// logged and ignored instead of thrown; a command that stops with an error always throws.
/// </summary>
public interface IPowerShell
{
    void Execute(string command, bool throwOnError = true);

    /// <summary>
    /// The output, converted through ConvertTo-Json, read as T. With no output a list or array is
    /// empty and any other type is null; for a single object only the first output is read.
    /// </summary>
    T Execute<T>(string command, bool throwOnError = true);

    /// <summary>
    /// Never throws: exitCode is 0 when the command ran without errors, else 1 with a default
    /// result.
    /// </summary>
    T TryExecute<T>(string command, out int exitCode);

    /// <summary>
    /// Quotes a value so that it stays one argument, whatever quotes or spaces it holds.
    /// </summary>
    string Escape(string value);
}
