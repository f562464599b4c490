/*
 * Implements IPowerShell with a new PowerShell instance for each call. Every path goes through
 * Invoke, which runs the script, drops null outputs, and then throws or logs when the error stream
 * holds records. Execute<T> passes the output through ConvertTo-Json in a second instance and
 * reads the JSON with Newtonsoft.Json. TryExecute turns any exception into exit code 1.
 */
using System.Collections;
using System.Management.Automation;
using Dalvitec.OPC.Shell.Contracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace Dalvitec.OPC.Shell;

/// <summary>
/// Hosts PowerShell in this process; each command runs in a runspace of its own.
/// </summary>
public class PowerShellExecutor : IPowerShell
{
    public void Execute(string command, bool throwOnError = true)
    {
        Invoke(command, throwOnError);
    }

    public T Execute<T>(string command, bool throwOnError = true)
    {
        var output = Invoke(command, throwOnError);
        // A string is an IEnumerable of char, so it is excluded and read as a single value.
        var isList = typeof(T) != typeof(string) && typeof(IEnumerable).IsAssignableFrom(typeof(T));

        if (output.Count == 0)
        {
            return isList ? JArray.Parse("[]").ToObject<T>()! : default!;
        }

        using var converter = System.Management.Automation.PowerShell.Create();
        converter.AddCommand("ConvertTo-Json")
            .AddParameter("InputObject", output.ToArray())
            .AddParameter("Depth", 4)
            .AddParameter("Compress")
            .AddParameter("EnumsAsStrings");
        // ConvertTo-Json emits a single string for the whole input array.
        var json = (string) converter.Invoke().Single().BaseObject;
        // A single output is written as a bare object, not an array. For example, {"Name":"a"}
        // becomes [{"Name":"a"}], so both shapes read alike.
        var array = JToken.Parse(json) as JArray ?? new JArray(JToken.Parse(json));

        // A non-list T reads only the first element.
        return isList ? array.ToObject<T>()! : array.First!.ToObject<T>()!;
    }

    public T TryExecute<T>(string command, out int exitCode)
    {
        try
        {
            var result = Execute<T>(command);
            exitCode = 0;
            return result;
        }
        catch (Exception e)
        {
            Log.Warning(e, "PowerShell command failed: {0}", command);
            exitCode = 1;
            return default!;
        }
    }

    public string Escape(string value)
    {
        // Single quotes give a literal with no variable expansion; an embedded quote is doubled,
        // so it's becomes 'it''s'.
        return "'" + value.Replace("'", "''") + "'";
    }

    private List<PSObject> Invoke(string command, bool throwOnError)
    {
        using var powerShell = System.Management.Automation.PowerShell.Create();
        powerShell.AddScript(command);
        var output = powerShell.Invoke().Where(o => o != null).ToList();

        // Non-terminating errors do not throw from Invoke and appear only in the Error stream,
        // hence this check.
        if (powerShell.Streams.Error.Count > 0)
        {
            var errors = string.Join(Environment.NewLine, powerShell.Streams.Error.Select(e => e.ToString()));
            if (throwOnError)
            {
                throw new InvalidOperationException($"PowerShell command failed: {command}{Environment.NewLine}{errors}");
            }
            Log.Warning("PowerShell command wrote errors: {0} {1}", command, errors);
        }

        return output;
    }
}
