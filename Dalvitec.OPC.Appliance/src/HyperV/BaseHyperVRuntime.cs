/*
 * Provides the Hyper-V behaviour shared by appliance runtimes; derived classes supply the runtime
 * type, the installed check and installation. Machines are looked up by running Get-VM through the
 * injected PowerShell wrapper. The default machine is resolved from the configured name at
 * construction and again whenever the appliance options change. Import finds the single exported
 * .vmcx file under the decompression path, registers it with Hyper-V after disconnecting
 * incompatible network adapters, and wraps it in a HyperVMachine. The download, local file and
 * storage paths all come from the runtime configuration, with decompression and import sharing the
 * storage path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using Dalvitec.OPC.Appliance.Contracts;
using Dalvitec.OPC.Appliance.HyperV.Models;
using Dalvitec.OPC.Configuration;
using Dalvitec.OPC.Configuration.Options;
using Dalvitec.OPC.Shell.Contracts;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;

namespace Dalvitec.OPC.Appliance.HyperV
{
    internal abstract class BaseHyperVRuntime : IApplianceRuntime
    {
        /// <summary>
        /// Feature lists for derived runtimes. Both are readonly and the constructor replaces a
        /// null argument with an empty list, so neither is ever null.
        /// </summary>
        protected readonly List<string> enabledFeatures;
        protected readonly List<string> disabledFeatures;
        protected readonly IOptionsMonitor<ApplianceOptions> applianceOptions;

        private readonly ApplianceRuntimeConfiguration applianceConfiguration;
        
        public abstract ApplianceRuntimeType RuntimeType { get; }

        public abstract bool IsInstalled { get; }

        public BaseHyperVRuntime(
            IOptionsMonitor<ApplianceOptions> applianceOptions,
            IPowerShell powerShell,
            ApplianceRuntimeConfiguration applianceConfiguration,
            List<string> enabledFeatures, 
            List<string> disabledFeatures
        )
        {
            this.applianceOptions = applianceOptions;
            this.applianceConfiguration = applianceConfiguration;
            PowerShell = powerShell;

            this.enabledFeatures = enabledFeatures ?? new List<string>();
            this.disabledFeatures = disabledFeatures ?? new List<string>();

            // DefaultMachine stays null when no name is configured, or when no VM with that name
            // exists, because Find returns null in that case.
            if (!string.IsNullOrEmpty(this.applianceOptions.CurrentValue.Name)) {
                DefaultMachine = Find(this.applianceOptions.CurrentValue.Name);
            }

            // Keeps DefaultMachine in step with option reloads. Every change notification runs a
            // fresh PowerShell lookup.
            this.applianceOptions.OnChange(options =>
            {
                if (options != null) {
                    DefaultMachine = Find(options.Name);
                }
            });
        }

        public abstract RuntimeInstallResult Install(CancellationTokenSource cts, IApplianceRuntime.RuntimeInstallProgressHandler progressHandler);

        public IApplianceMachine DefaultMachine { get; internal set; }

        /// <summary>
        /// True when the first processor that WMI returns reports SLAT, firmware virtualisation and
        /// VM monitor mode extensions all enabled. Otherwise the result is whether the computer
        /// system reports a hypervisor as present.
        /// </summary>
        public bool IsVirtualisationEnabled {
            get {
                using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_Processor")) {
                    var result = searcher.Get().GetEnumerator();

                    // Only the first processor in the WMI result is inspected.
                    result.MoveNext();

                    var processor = result.Current;

                    bool virtualisationFirmwareEnabled = (bool)processor["SecondLevelAddressTranslationExtensions"]
                        && (bool)processor["VirtualizationFirmwareEnabled"]
                        && (bool)processor["VMMonitorModeExtensions"];

                    Log.Information("Hardware virtualisation enabled: {0}", virtualisationFirmwareEnabled);
                    if (virtualisationFirmwareEnabled) {
                        return true;
                    }

                    using (var hypervisorSearcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_ComputerSystem")) {
                        var hypervisorResult = hypervisorSearcher.Get().GetEnumerator();
                        hypervisorResult.MoveNext();

                        var hypervisorPresent = (bool)hypervisorResult.Current["HypervisorPresent"];

                        Log.Information("Microsoft hypervisor present: {0}", hypervisorPresent);
                        return hypervisorPresent;
                    }
                }
            }
        }

        /// <summary>
        /// Decompressed files are kept because the import registers the VM in place from the same
        /// storage path.
        /// </summary>
        public bool ShouldCleanupDecompressionPath => false;

        public string ApplianceDownloadUrl => this.applianceConfiguration.DownloadUrl;

        public string ApplianceLocalFilePath => this.applianceConfiguration.LocalFileName;

        public string ApplianceDecompressionPath => this.applianceConfiguration.StoragePath;

        public string ApplianceImportPath => this.applianceConfiguration.StoragePath;

        public bool ApplianceRequiresDecompression => true;

        protected IPowerShell PowerShell { get; }

        /// <summary>
        /// Single quotes in the name are doubled so the name stays inside the PowerShell string
        /// literal, so lab'vm becomes 'lab''vm'. The method returns false when nothing matches (a
        /// null result) and also when the shell throws.
        /// </summary>
        public bool MachineExists(string machineName)
        {
            try
            {
                return PowerShell.Execute<VM>(
                    $"Get-VM | Where-Object {{$_.Name -eq '{machineName?.Replace("'", "''")}'}}",
                    false
                ) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null rather than throwing when the VM is absent, so callers must check the
        /// result.
        /// </summary>
        public IApplianceMachine Find(string machineName)
        {
            return MachineExists(machineName) ? new HyperVMachine(machineName, PowerShell) : null;
        }

        /// <summary>
        /// Single throws if the decompressed tree holds no .vmcx file or more than one, so the
        /// export must contain exactly one machine configuration. machineName is not passed to the
        /// script; it only names the returned wrapper.
        /// </summary>
        public IApplianceMachine Import(string machineName, string decompressionDataPath, string importDataPath)
        {
            var importSource 
                = Directory.EnumerateFileSystemEntries(decompressionDataPath, "*.vmcx", SearchOption.AllDirectories).Single();

            // Compare-VM with -Register builds a compatibility report for registering the VM where
            // its files are. Network adapters listed as incompatible are disconnected so that
            // Import-VM can accept the report.
            PowerShell.Execute(@"
                $report = Compare-VM -Path '" + importSource.Replace("'", "''") + @"' -Register

                foreach ($incompatibility in $report.Incompatibilities) 
                {
                  if ($incompatibility.Source.GetType().FullName -eq 'Microsoft.HyperV.PowerShell.VMNetworkAdapter')
                  {
                    $incompatibility.Source | Disconnect-VMNetworkAdapter
                  }
                }

                Import-VM -CompatibilityReport $report
            ");

            return new HyperVMachine(machineName, PowerShell);
        }

        public IApplianceRuntimeNetwork GetNetwork(NetworkMode networkMode)
        {
            // Each call creates a new network object. Any mode other than host-only or bridged
            // throws.
            return networkMode switch {
                NetworkMode.HOST_ONLY => new HyperVHostOnlyNetwork(PowerShell),
                NetworkMode.BRIDGED => new HyperVBridgeNetwork(PowerShell),
                _ => throw new Exception($"Unsupported network mode {networkMode.ToString()}"),
            };
        }
    }
}
