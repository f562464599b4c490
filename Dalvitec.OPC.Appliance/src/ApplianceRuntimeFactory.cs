/*
 * Holds the current appliance runtime. It is built from the configured runtime type at
 * construction and rebuilt whenever the appliance options change; UNKNOWN leaves it null. Create
 * first fetches the configuration for the type, then picks a Hyper-V workstation or Hyper-V server
 * runtime by OS edition, or a VirtualBox runtime. Detect only forwards to the injected detector
 * and never sets Runtime. Dispose ends the options-change subscription.
 */
using Dalvitec.OPC.Appliance.Contracts;
using Dalvitec.OPC.Appliance.HyperV;
using Dalvitec.OPC.Appliance.VirtualBox;
using Dalvitec.OPC.Configuration;
using Dalvitec.OPC.Configuration.Options;
using Dalvitec.OPC.Host;
using Dalvitec.OPC.Registry.Contracts;
using Dalvitec.OPC.Shell.Contracts;
using Microsoft.Extensions.Options;
using System;

namespace Dalvitec.OPC.Appliance
{
    public class ApplianceRuntimeFactory : IApplianceRuntimeFactory, IDisposable
    {
        private readonly IOptionsMonitor<ApplianceOptions> applianceOptionsMonitor;

        private readonly IPowerShell powershell;

        private readonly IRegistryAccessor registry;

        /// <summary>
        /// The subscription returned by OnChange; disposing it stops the callback from replacing
        /// the runtime.
        /// </summary>
        private readonly IDisposable applianceOptionsSubscriber;

        private readonly IRuntimeDetector runtimeDetector;

        private readonly IApplianceRuntimeConfigurationFactory applianceConfigurationFactory;

        /// <summary>
        /// Null until a known runtime type is configured; results from Detect are not stored here.
        /// </summary>
        private IApplianceRuntime? runtime;

        public IApplianceRuntime? Runtime => runtime;

        public ApplianceRuntimeFactory(
            IPowerShell powershell,
            IRegistryAccessor registry,
            IOptionsMonitor<ApplianceOptions> applianceOptionsMonitor,
            IApplianceRuntimeConfigurationFactory applianceConfigurationFactory,
            IRuntimeDetector runtimeDetector)
        {
            this.applianceOptionsMonitor = applianceOptionsMonitor;
            this.powershell = powershell;
            this.registry = registry;
            this.applianceConfigurationFactory = applianceConfigurationFactory;
            this.runtimeDetector = runtimeDetector;

            // UNKNOWN means no type is configured, so Runtime stays null until the options change.
            if (applianceOptionsMonitor.CurrentValue.RuntimeType != ApplianceRuntimeType.UNKNOWN)
            {
                this.runtime = Create(applianceOptionsMonitor.CurrentValue.RuntimeType);
            }

            // On every options change the runtime is replaced, even if the type is unchanged; with
            // Auto it is null again, as at construction.
            this.applianceOptionsSubscriber = applianceOptionsMonitor.OnChange(options =>
            {
                this.runtime = options.RuntimeType != ApplianceRuntimeType.UNKNOWN ? Create(options.RuntimeType) : null;
            });
        }

        public void Dispose()
        {
            this.applianceOptionsSubscriber?.Dispose();
        }

        public IApplianceRuntime? Detect()
        {
            return this.runtimeDetector.Detect();
        }

        /// <summary>
        /// ApplianceRuntimeConfigurationFactory throws ArgumentException in Get for unsupported
        /// types, so with that implementation such a type never reaches the switch below.
        /// </summary>
        public IApplianceRuntime Create(ApplianceRuntimeType runtimeType)
        {
            ApplianceRuntimeConfiguration config = this.applianceConfigurationFactory.Get(runtimeType);

            // The Hyper-V runtimes get null for the installed and available feature lists, unlike
            // those built by RuntimeDetector. VirtualBox is the only runtime given the registry
            // accessor.
            return runtimeType switch
            {
                ApplianceRuntimeType.HYPERV => OS.IsWorkstation ?
                new HyperVWorkstationRuntime(
                    applianceOptionsMonitor,
                    powershell,
                    config,
                    null,
                    null) :
                new HyperVServerRuntime(
                    applianceOptionsMonitor,
                    powershell,
                    config,
                    null,
                    null),
                ApplianceRuntimeType.VIRTUALBOX => new VirtualBoxRuntime(
                    applianceOptionsMonitor,
                    powershell,
                    registry,
                    config),
                _ => throw new Exception("Invalid appliance runtime type"),
            };
        }
    }
}
