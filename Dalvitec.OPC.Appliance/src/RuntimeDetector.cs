/*
 * Chooses an appliance runtime by asking Windows, through PowerShell, which Hyper-V features
 * exist. On a workstation edition it returns a Hyper-V workstation runtime when every required
 * feature is reported as enabled or disabled, and otherwise falls back to VirtualBox. On a server
 * edition it returns a Hyper-V server runtime or throws RuntimeDetectionFailedException. The
 * configuration factory supplies download and storage settings, and the Hyper-V runtimes also
 * receive the enabled and disabled feature names. Detect never returns null, even though its
 * signature allows it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalvitec.OPC.Appliance.Contracts;
using Dalvitec.OPC.Configuration;
using Dalvitec.OPC.Configuration.Options;
using Dalvitec.OPC.Host;
using Dalvitec.OPC.Registry.Contracts;
using Dalvitec.OPC.Shell.Contracts;
using Microsoft.Extensions.Options;
using Serilog;
using Dalvitec.OPC.Appliance.Models;
using Dalvitec.OPC.Appliance.HyperV;
using Dalvitec.OPC.Appliance.VirtualBox;

namespace Dalvitec.OPC.Appliance
{
    public class RuntimeDetector : IRuntimeDetector
    {
        /// <summary>
        /// All five names must appear in the workstation query output as enabled or disabled for
        /// Hyper-V to be chosen.
        /// </summary>
        private static readonly string[] HYPERV_WORKSTATION_REQUIRED_FEATURES = new string[]
        {
            "Microsoft-Hyper-V-Management-PowerShell",
            "Microsoft-Hyper-V-Services",
            "Microsoft-Hyper-V-Management-Clients",
            "Microsoft-Hyper-V-Hypervisor",
            "Microsoft-Hyper-V"
        };

        /// <summary>
        /// Server editions report different feature names; all four must be Installed or Available.
        /// </summary>
        private static readonly string[] HYPERV_SERVER_REQUIRED_FEATURES = new string[]
        {
            "Hyper-V-PowerShell",
            "Hyper-V-Tools",
            "RSAT-Hyper-V-Tools",
            "Hyper-V"
        };
        private readonly IOptionsMonitor<ApplianceOptions> applianceOptions;
        private readonly IPowerShell powershell;
        private readonly IRegistryAccessor registry;
        private readonly IApplianceRuntimeConfigurationFactory applianceConfigurationFactory;

        public RuntimeDetector(IOptionsMonitor<ApplianceOptions> applianceOptions, IPowerShell powershell, IRegistryAccessor registry, IApplianceRuntimeConfigurationFactory applianceConfigurationFactory)
        {
            this.applianceOptions = applianceOptions;
            this.powershell = powershell;
            this.registry = registry;
            this.applianceConfigurationFactory = applianceConfigurationFactory;
        }

        public IApplianceRuntime? Detect()
        {
            if (!OS.IsWorkstation)
            {
                return DetectServer();
            }
            return DetectWorkstation();
        }

        private IApplianceRuntime DetectWorkstation()
        {
            Log.Information("Windows Workstation detected");
            Log.Information("Checking for Hyper-V features");
            // The wildcard can return features outside the required list; the Contains check below
            // ignores them.
            var featureOutput = powershell.Execute<List<WorkstationFeature>>("Get-WindowsOptionalFeature -Online -FeatureName Microsoft-Hyper-V*");
            var installedFeatures = new List<string>();
            var availableFeatures = new List<string>();
            var unknownFeatures = new List<WorkstationFeature>();

            foreach (var feature in featureOutput)
            {
                if (feature.FeatureName != null && HYPERV_WORKSTATION_REQUIRED_FEATURES.Contains(feature.FeatureName))
                {
                    if (feature.State == WorkstationFeature.FeatureState.Enabled)
                    {
                        installedFeatures.Add(feature.FeatureName);
                    }
                    else if (feature.State == WorkstationFeature.FeatureState.Disabled)
                    {
                        availableFeatures.Add(feature.FeatureName);
                    }
                    else
                    {
                        // Required features in any other state count toward neither list, so they
                        // make the total below come up short.
                        unknownFeatures.Add(feature);
                    }
                }
            }

            Log.Information("Enabled Hyper-V features: {0}", string.Join(", ", installedFeatures));
            Log.Information("Disabled Hyper-V features: {0}", string.Join(", ", availableFeatures));

            // For example, 3 enabled plus 2 disabled gives 5, which equals the array length, so
            // Hyper-V is chosen even though some features still need enabling. If one required
            // feature is absent from the output or in another state, the total is 4 and VirtualBox
            // is used.
            if (availableFeatures.Count() + installedFeatures.Count() == HYPERV_WORKSTATION_REQUIRED_FEATURES.Length)
            {
                Log.Information("All Hyper-V features are available");
                var hypervConfiguration = applianceConfigurationFactory.Get(ApplianceRuntimeType.HYPERV);
                // Both feature lists go to the runtime; ApplianceRuntimeFactory.Create passes null
                // for them instead.
                return new HyperVWorkstationRuntime(applianceOptions, powershell, hypervConfiguration, installedFeatures, availableFeatures);
            }
            else
            {
                Log.Information("One or more Hyper-V feature is missing. Falling back to VirtualBox.");
                var virtualboxConfiguration = applianceConfigurationFactory.Get(ApplianceRuntimeType.VIRTUALBOX);
                return new VirtualBoxRuntime(applianceOptions, powershell, registry, virtualboxConfiguration);
            }
        }

        private IApplianceRuntime DetectServer()
        {
            Log.Information("Windows Server detected");
            Log.Information("Checking for Hyper-V features");
            // Get-WindowsFeature belongs to Windows Server, which is why Detect takes this path
            // only when OS.IsWorkstation is false.
            var featureOutput = powershell.Execute<List<ServerFeature>>("Get-WindowsFeature -Name *Hyper-V*");
            var installedFeatures = new List<string>();
            var availableFeatures = new List<string>();
            var unknownFeatures = new List<ServerFeature>();

            foreach (var feature in featureOutput)
            {
                if (feature.Name != null && HYPERV_SERVER_REQUIRED_FEATURES.Contains(feature.Name))
                {
                    if (feature.InstallState == ServerFeature.FeatureState.Installed)
                    {
                        installedFeatures.Add(feature.Name);
                    }
                    else if (feature.InstallState == ServerFeature.FeatureState.Available)
                    {
                        availableFeatures.Add(feature.Name);
                    }
                    else
                    {
                        unknownFeatures.Add(feature);
                    }
                }
            }

            Log.Information("Enabled Hyper-V features: {0}", string.Join(", ", installedFeatures));
            Log.Information("Disabled Hyper-V features: {0}", string.Join(", ", availableFeatures));

            // For example, 2 Installed plus 2 Available gives 4 and passes. Any required feature
            // that is missing or in another state fails the check.
            if (availableFeatures.Count() + installedFeatures.Count() == HYPERV_SERVER_REQUIRED_FEATURES.Length)
            {
                Log.Information("All Hyper-V features are available");
                var hypervConfiguration = applianceConfigurationFactory.Get(ApplianceRuntimeType.HYPERV);
                return new HyperVServerRuntime(applianceOptions, powershell, hypervConfiguration, installedFeatures, availableFeatures);
            }
            else
            {
                Log.Information("One or more Hyper-V feature is missing. Cannot proceed with setup on a server edition of Windows.");
                // Unlike the workstation path, a server has no VirtualBox fallback. The exception
                // carries no message, so the reason appears only in the log lines written above.
                throw new RuntimeDetectionFailedException();
            }
        }
    }
}
