using Dalvitec.OPC.Shell.Contracts;
using Newtonsoft.Json;

namespace Dalvitec.Tests;

/// <summary>
/// Answers each command with the JSON given for the first key it starts with, as PowerShell's
/// ConvertTo-Json output would be read; records every command it runs.
/// </summary>
public class FakePowerShell : IPowerShell
{
    public Dictionary<string, string> Answers { get; } = new();
    public List<string> Commands { get; } = new();

    public void Execute(string command, bool throwOnError = true) => Commands.Add(command);

    public T Execute<T>(string command, bool throwOnError = true)
    {
        Commands.Add(command);
        var answer = Answers.FirstOrDefault(a => command.StartsWith(a.Key));
        return answer.Key == null ? default! : JsonConvert.DeserializeObject<T>(answer.Value)!;
    }

    public T TryExecute<T>(string command, out int exitCode)
    {
        exitCode = 0;
        return Execute<T>(command);
    }

    public string Escape(string value) => "'" + value.Replace("'", "''") + "'";
}
