using System;
using System.Windows.Threading;
using Dalvitec.OPC.Bundle.Bootstrapper.DependencyInjection.Extensions;
using Dalvitec.OPC.Bundle.Bootstrapper.Models;
using Dalvitec.OPC.VMDetection.DependencyInjection.Extensions;
using Microsoft.Extensions.DependencyInjection;

namespace Dalvitec.OPC.Bundle.Bootstrapper.DependencyInjection;

internal static class ServiceContainer
{
    /// <summary>
    /// One container a run: the bootstrapper, the dispatcher of its thread and the detection
    /// result are shared by every window and page.
    /// </summary>
    public static IServiceProvider Configure(Bootstrapper bootstrapper, Dispatcher dispatcher)
    {
        var services = new ServiceCollection();

        services.AddSingleton(bootstrapper);
        services.AddSingleton(dispatcher);
        services.AddSingleton<InstallDetectionResult>();

        services.AddVMDetector();
        services.AddDisplayHandlers();
        services.AddInstallWizard();

        return services.BuildServiceProvider();
    }
}
