/*
 * Registers the system setup pipeline: fourteen setup actions, a file writer for setup state, a
 * per-resolution progress broadcaster and one SystemSetupRunner. The runner serves both as
 * ISystemSetupRunner and as the IBroadcastable<ProgressUpdate> source.
 */
using Dalvitec.OPC;
using Dalvitec.OPC.Appliance.Contracts;
using Dalvitec.OPC.Configuration;
using Dalvitec.OPC.Configuration.Contracts;
using Dalvitec.OPC.ManagementService.BroadcasterChannel;
using Dalvitec.OPC.ManagementService.BroadcasterChannel.Contracts;
using Dalvitec.OPC.ManagementService.ProductDetection.Contracts;
using Dalvitec.OPC.ManagementService.SystemSetup;
using Dalvitec.OPC.ManagementService.SystemSetup.Actions;
using Dalvitec.OPC.ManagementService.SystemSetup.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace Dalvitec.OPC.ManagementService.DependencyInjection.Extensions;

internal static class SystemSetupRunnerExtension
{
    private static readonly object SetupRunnerLock = new object();
    /// <summary>
    /// Static, so one runner exists per process, shared even across separate service providers.
    /// </summary>
    private static SystemSetupRunner? setupRunner = null;

    /// <summary>
    /// Double-checked locking. The outer null test skips the lock once the runner exists, and the
    /// inner test stops a second thread that waited on the lock from building another runner.
    /// </summary>
    private static SystemSetupRunner BuildSystemSetupRunner(IServiceProvider services)
    {
        if (setupRunner is null)
        {
            lock (SetupRunnerLock)
            {
                if (setupRunner is null)
                {
                    var systemSetupFactory = services.GetRequiredService<ISystemSetupThreadFactory>();
                    var applianceRuntimeFactory = services.GetRequiredService<IApplianceRuntimeFactory>();
                    // Resolves one instance of each IAction registration, in the order they are
                    // registered below; the runner keeps these, and the scanner, for its whole
                    // life.
                    var actions = services.GetRequiredService<IEnumerable<IAction>>();
                    var setupStateFileWriter = services.GetRequiredService<
                        IObjectFileWriter<SetupState>
                    >();
                    var productScanner = services.GetRequiredService<IProductScanner>();

                    setupRunner = new SystemSetupRunner(
                        systemSetupFactory,
                        applianceRuntimeFactory,
                        actions,
                        setupStateFileWriter,
                        productScanner
                    );
                }
            }
        }

        return setupRunner;
    }

    public static void AddSystemSetupRunner(this IServiceCollection services)
    {
        // These actions are transient, but they are resolved only when the runner is built, so in
        // practice each is created once.
        services.AddTransient<IAction, InstallApplianceRuntime>();
        services.AddTransient<IAction, BackupPreviousVersion>();
        services.AddTransient<IAction, DisablePreviousVersion>();
        services.AddTransient<IAction, DownloadApplianceFile>();
        services.AddTransient<IAction, UnpackTarApplianceFile>();
        services.AddTransient<IAction, UnpackZipApplianceFile>();
        services.AddTransient<IAction, ImportApplianceFile>();
        services.AddTransient<IAction, PostImportCleanup>();
        services.AddTransient<IAction, ShutdownAppliance>();
        services.AddTransient<IAction, DetachUserDataISO>();
        services.AddTransient<IAction, ConfigureApplianceNetwork>();
        services.AddTransient<IAction, GenerateUserDataISO>();
        services.AddTransient<IAction, LaunchAppliance>();
        services.AddTransient<IAction, ImportInstanceBackup>();
        // Transient, so each consumer, such as each SystemSetupService, gets its own broadcaster
        // attached to the runner; the scope that resolved it disposes it, which detaches it.
        services.AddTransient<IBroadcasterChannel<ProgressUpdate>, BoundedBroadcasterChannel<ProgressUpdate>>();

        // Specify a factory helper method to ensure that the setupRunner is initialized exactly once.
        services.AddSingleton<IObjectFileWriter<SetupState>>(d => {
            // Setup state is saved as state.xml under the application data folder.
            var path = Path.Combine(App.AppDataPath, "state.xml");
            return new ObjectFileWriter<SetupState>(path);
        });

        // Both interfaces go through the same builder, so they return the very same runner even
        // though they are two separate singleton registrations.
        services.AddSingleton<IBroadcastable<ProgressUpdate>>(BuildSystemSetupRunner);
        services.AddSingleton<ISystemSetupRunner>(BuildSystemSetupRunner);

        services.AddTransient<ISystemSetupThreadFactory, SystemSetupThreadFactory>();
    }
}
