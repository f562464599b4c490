/*
 * Registers PowerShellExecutor as the one shared IPowerShell and returns the collection so calls
 * can chain.
 */
using Dalvitec.OPC.Shell.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace Dalvitec.OPC.Shell.DependencyInjection.Extensions;

public static class ShellExtension
{
    public static IServiceCollection AddShell(this IServiceCollection services)
    {
        return services.AddSingleton<IPowerShell, PowerShellExecutor>();
    }
}
