/*
 * Implements the VirtualBox appliance runtime: installation detection and setup, machine lookup,
 * OVF import and network selection. Every lookup or import creates a new VirtualBox COM client and
 * returns a new VirtualBoxMachine bound by name. DefaultMachine follows the configured appliance
 * name, both at construction and whenever the options change. Install downloads and runs the C++
 * redistributable before VirtualBox. Import expects the appliance archive to be decompressed
 * already under a single directory.
 */
using Microsoft.Extensions.Options;
using Dalvitec.OPC.Appliance.Contracts;
using Dalvitec.OPC.Configuration;
using Dalvitec.OPC.Configuration.Options;
using Dalvitec.OPC.Registry.Contracts;
using Dalvitec.OPC.Shell.Contracts;
using Microsoft.Extensions.Logging;
using OctaneEngine;
using OctaneEngineCore;
using Serilog;
using System.Diagnostics;
using System.Management;
using VirtualBox;

namespace Dalvitec.OPC.Appliance.VirtualBox
{
    internal class VirtualBoxRuntime : IApplianceRuntime
    {
        /// <summary>
        /// Null until IsInstalled is first read; it then caches the result of DetectInstallation.
        /// </summary>
        private bool? isInstalled;
        /// <summary>
        /// Generated once on first use, so every caller in this instance gets the same temp folder.
        /// </summary>
        private string decompressionPath;

        private readonly IOptionsMonitor<ApplianceOptions> applianceOptions;
        private readonly IPowerShell powerShell;
        private readonly IRegistryAccessor registry;
        private readonly ApplianceRuntimeConfiguration applianceConfiguration;

        public VirtualBoxRuntime(IOptionsMonitor<ApplianceOptions> applianceOptions, IPowerShell powerShell, IRegistryAccessor registry, ApplianceRuntimeConfiguration applianceConfiguration)
        {
            this.applianceOptions = applianceOptions;
            this.powerShell = powerShell;
            this.registry = registry;
            this.applianceConfiguration = applianceConfiguration;

            // If the application is configured with a VM, look it up
            if (!string.IsNullOrEmpty(this.applianceOptions.CurrentValue.Name))
            {
                // Find returns null when no machine has that name, so DefaultMachine can be null
                // here.
                DefaultMachine = Find(this.applianceOptions.CurrentValue.Name);
            }

            // Each options change looks the machine up again, replacing DefaultMachine, with null
            // if the new name is not found.
            this.applianceOptions.OnChange((options) =>
            {
                if (options is not null)
                {
                    DefaultMachine = Find(options.Name);
                }
            });
        }

        private const string CPPREDISTRIBUTABLE_INSTALL_URL = "https://aka.ms/vs/17/release/vc_redist.x64.exe";
        private const string VIRTUALBOX_INSTALL_URL = "https://download.virtualbox.org/virtualbox/7.0.4/VirtualBox-7.0.4-154605-Win.exe";

        public ApplianceRuntimeType RuntimeType => ApplianceRuntimeType.VIRTUALBOX;

        public IApplianceMachine DefaultMachine { get; internal set; }

        /// <summary>
        /// The registry is checked only once per instance; Install does not reset the cache.
        /// </summary>
        public bool IsInstalled
        {
            get
            {
                if (!isInstalled.HasValue)
                {
                    isInstalled = DetectInstallation();
                }

                return isInstalled.Value;
            }
        }

        /// <summary>
        /// Reads only the first processor that WMI returns and requires all three of its
        /// virtualisation flags to be true.
        /// </summary>
        public bool IsVirtualisationEnabled
        {
            get
            {
                using ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_Processor");
                using ManagementObjectCollection devices = searcher.Get();
                using ManagementObjectCollection.ManagementObjectEnumerator deviceCollection = devices.GetEnumerator();
                deviceCollection.MoveNext();
                ManagementBaseObject device = deviceCollection.Current;
                return (Boolean)device["SecondLevelAddressTranslationExtensions"] &&
                (Boolean)device["VirtualizationFirmwareEnabled"] &&
                (Boolean)device["VMMonitorModeExtensions"];
            }
        }

        public bool ShouldCleanupDecompressionPath => true;

        public string ApplianceDownloadUrl => applianceConfiguration.DownloadUrl;

        public string ApplianceLocalFilePath => applianceConfiguration.LocalFileName;

        public string ApplianceDecompressionPath
        {
            get
            {
                if (decompressionPath is null)
                {
                    // This only builds the path; nothing here creates the directory.
                    decompressionPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                }

                return decompressionPath;
            }
        }

        public bool ApplianceRequiresDecompression => true;

        public string ApplianceImportPath => applianceConfiguration.StoragePath;

        /// <summary>
        /// Runs entirely synchronously. It downloads both installers first, then runs them in
        /// order. A non-zero exit code other than 3010 is logged but does not stop the next step.
        /// </summary>
        public RuntimeInstallResult Install(CancellationTokenSource cts, IApplianceRuntime.RuntimeInstallProgressHandler progressHandler)
        {
            // When the cached detection already says VirtualBox is installed, nothing is
            // downloaded.
            if (IsInstalled)
            {
                return RuntimeInstallResult.COMPLETE;
            }

            // Bridges the global Serilog logger into the Microsoft logging factory that
            // OctaneEngine expects; dispose: false leaves the global logger open after this
            // factory is disposed.
            using var loggerFactory = LoggerFactory.Create(logging =>
            {
                logging.AddSerilog(Log.Logger, dispose: false);

            });
            // One pause token is shared by both downloads.
            OctaneEngineCore.PauseTokenSource pts = new OctaneEngineCore.PauseTokenSource(loggerFactory);

            // Each download is split into 4 parts with a retry limit of 10; progress is passed
            // through with a label naming the file.
            OctaneEngine.OctaneConfiguration downloadConfiguration = new OctaneEngine.OctaneConfiguration()
            {
                Parts = 4,
                BufferSize = 8192,
                ShowProgress = false,
                NumRetries = 10,
                DoneCallback = (r) => { },
                ProgressCallback = chunkProgressPercentage =>
                {
                    progressHandler.Invoke("Downloading Microsoft C++ redistributable installer", (float)chunkProgressPercentage);
                }
            };

            // A GUID in the file name avoids collisions with earlier runs in the temp folder.
            string cppRedistributablePath = Path.Combine(Path.GetTempPath(), "cppRedistributable" + Guid.NewGuid().ToString() + ".exe");
            var cppRedistributableResult = OctaneEngine.Engine.DownloadFile(CPPREDISTRIBUTABLE_INSTALL_URL, loggerFactory, cppRedistributablePath, downloadConfiguration, pts, cts);
            // Blocks until the download task finishes, so the installer is not started on a
            // partial file.
            cppRedistributableResult.Wait();

            OctaneEngine.OctaneConfiguration virtualBoxDownloadConfiguration = new OctaneEngine.OctaneConfiguration()
            {
                Parts = 4,
                BufferSize = 8192,
                ShowProgress = false,
                NumRetries = 10,
                DoneCallback = (r) => { },
                ProgressCallback = chunkProgressPercentage =>
                {
                    progressHandler.Invoke("Downloading VirtualBox installer", (float)chunkProgressPercentage);
                }
            };

            string downloadPath = Path.Combine(Path.GetTempPath(), "VirtualBox-" + Guid.NewGuid().ToString() + ".exe");
            var result = OctaneEngine.Engine.DownloadFile(VIRTUALBOX_INSTALL_URL, loggerFactory, downloadPath, virtualBoxDownloadConfiguration, pts, cts);
            result.Wait();

            Process installer = null;

            progressHandler.Invoke("Installing C++ redistributable", -1);

            // Quiet, no-restart install; redirected output is not read.
            installer = Process.Start(new ProcessStartInfo()
            {
                FileName = cppRedistributablePath,
                Arguments = "/install /quiet /norestart",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });

            if (installer is null)
            {
                throw new Exception("Failed to start Virtualbox installer");
            }

            installer.WaitForExit();
            bool rebootRequired = false;
            // 3010 is handled as success that needs a restart, and sets the flag the final result
            // is based on.
            if (installer.ExitCode == 3010)
            {
                Log.Information("C++ redistributable installed but requires a restart");
                rebootRequired = true;
            }
            else if (installer.ExitCode != 0)
            {
                Log.Error("C++ redistributable installer returned non-zero exit code.");
            }
            installer.Dispose();

            progressHandler.Invoke("Installing VirtualBox", -1);

            installer = Process.Start(new ProcessStartInfo()
            {
                FileName = downloadPath,
                Arguments = "--silent",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });

            if (installer is null)
            {
                throw new Exception("Failed to start Virtualbox installer");
            }

            installer.WaitForExit();
            if (installer.ExitCode == 3010)
            {
                Log.Information("Virtualbox installed but requires a restart");
                rebootRequired = true;
            }
            else if (installer.ExitCode != 0)
            {
                Log.Error("Virtualbox installer returned non-zero exit code.");
            }
            installer.Dispose();

            // A restart needed by either installer yields REBOOT_REQUIRED.
            if (rebootRequired)
            {
                return RuntimeInstallResult.REBOOT_REQUIRED;
            }

            return RuntimeInstallResult.COMPLETE;
        }

        /// <summary>
        /// Any of the three filtered COM error codes is reported as the machine not existing; other
        /// exceptions propagate to the caller.
        /// </summary>
        public bool MachineExists(string machineName)
        {
            try
            {
                var hypervisor = new global::VirtualBox.VirtualBoxClass();
                IMachine machine = hypervisor.FindMachine(machineName);
                return machine is not null;
            }
            catch (System.Runtime.InteropServices.COMException comEx) when ((comEx.HResult & 0x80BB0001) == 0x80BB0001)
            {
                return false;
            }
            catch (System.Runtime.InteropServices.COMException comEx) when ((comEx.HResult & 0x80040154) == 0x80040154)
            {
                return false;
            }
            catch (System.Runtime.InteropServices.COMException comEx) when ((comEx.HResult & 0x80040155) == 0x80040155)
            {
                return false;
            }
        }

        /// <summary>
        /// The existence check and the VirtualBoxMachine constructor each call FindMachine, so the
        /// machine is looked up twice.
        /// </summary>
        public IApplianceMachine Find(string machineName)
        {
            if (!MachineExists(machineName))
            {
                return null;
            }

            return new VirtualBoxMachine(machineName, powerShell);
        }

        /// <summary>
        /// Imports the single OVF found under decompressionDataPath and places the machine's files
        /// under importDataPath. The returned wrapper looks the machine up by machineName, so that
        /// name must match the VM name the OVF imports under.
        /// </summary>
        public IApplianceMachine Import(string machineName, string decompressionDataPath, string importDataPath)
        {
            var appliances = Directory.EnumerateFileSystemEntries(decompressionDataPath, "*.ovf", SearchOption.AllDirectories);
            // Zero OVF files also fail this check, not only several.
            if (appliances.Count() != 1)
            {
                throw new Exception("Found multiple VM config files when only one is permitted");
            }

            string ovfPath = appliances.First();

            var hypervisor = new global::VirtualBox.VirtualBoxClass();
            var appliance = hypervisor.CreateAppliance();
            var progress = appliance.Read(ovfPath);
            progress.WaitForCompletion(-1);
            // Interpret fills VirtualSystemDescriptions from the OVF that was read; the base
            // folder edits below depend on it.
            appliance.Interpret();

            // Set the target user folder
            foreach (IVirtualSystemDescription description in appliance.VirtualSystemDescriptions)
            {
                description.GetDescription(out Array descriptions, out Array bstrExtraInfos,
                    out Array bstrExtraInfo2s, out Array bstrValues, out Array bstrRefs);
                bool exists = false;
                for (int i = 0; i < descriptions.Length; ++i)
                {
                    // The descriptions array is cast on each pass through the loop; the first
                    // BaseFolder entry found has its value replaced with importDataPath.
                    if (((VirtualSystemDescriptionType[])descriptions)[i] == VirtualSystemDescriptionType.VirtualSystemDescriptionType_BaseFolder)
                    {
                        Log.Information("Found existing base folder, updating");
                        ((string[])bstrValues)[i] = importDataPath;
                        exists = true;
                        break;
                    }
                }

                // SetFinalValues is called only in the existing-folder case and enables every
                // entry, so the edited value array is the one used for import.
                if (exists)
                {
                    int[] itemsEnabled = new int[descriptions.Length];
                    for (int i = 0; i < descriptions.Length; ++i)
                    {
                        itemsEnabled[i] = 1; // enabled
                    }

                    description.SetFinalValues(itemsEnabled, bstrValues, bstrRefs);
                }
                else
                {
                    Log.Information("Adding new  base folder configuration");
                    // When the OVF has no base folder entry, one is appended with importDataPath
                    // as its value.
                    description.AddDescription(VirtualSystemDescriptionType.VirtualSystemDescriptionType_BaseFolder, importDataPath, string.Empty);
                }
            }

            // Keeping MAC addresses preserves the network identity defined in the OVF.
            var importOptions = new global::VirtualBox.ImportOptions[]
            {
                ImportOptions.ImportOptions_KeepAllMACs,
                ImportOptions.ImportOptions_KeepNATMACs
            };

            progress = appliance.ImportMachines(importOptions);
            progress.WaitForCompletion(-1);

            // A non-zero result code throws with that code; no machine wrapper is returned.
            return progress.ResultCode != 0
                ? throw new Exception($"Import failed with result code {progress.ResultCode}")
                : new VirtualBoxMachine(machineName, powerShell);
        }

        /// <summary>
        /// Host-only and NAT share one implementation, which lines up with Attach in
        /// VirtualBoxMachine mapping both modes to a NAT network.
        /// </summary>
        public IApplianceRuntimeNetwork GetNetwork(NetworkMode networkMode)
        {
            return networkMode switch
            {
                NetworkMode.HOST_ONLY => new VirtualBoxHostOnlyNetwork(powerShell),
                NetworkMode.NAT => new VirtualBoxHostOnlyNetwork(powerShell),
                NetworkMode.BRIDGED => new VirtualBoxBridgeNetwork(powerShell),
                _ => throw new Exception($"Unsupported network mode {networkMode.ToString()}"),
            };
        }

        /// <summary>
        /// Installation counts only if the installer upgrade code is registered and the version in
        /// the registry is at least 7.0.0.
        /// </summary>
        private bool DetectInstallation()
        {
            using (var vboxClassesLocation = registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\Installer\UpgradeCodes"))
            {
                // https://docs.microsoft.com/en-us/windows/win32/msi/upgradecode
                if (vboxClassesLocation?.GetSubKeyNames().Contains("077DAB4C8EFBC2D45A299603827A12B5") != true)
                {
                    // A missing key or a missing upgrade-code subkey both land here.
                    return false;
                }

                // Opened outside a using block, so the finally block below disposes it.
                var vboxKeyLocation = registry.LocalMachine.OpenSubKey(@"SOFTWARE\Oracle\VirtualBox");
                try
                {
                    // A missing key or value becomes an empty string, which returns false.
                    var vboxVersion = vboxKeyLocation?.GetValue("Version", string.Empty) as string;
                    if (string.IsNullOrEmpty(vboxVersion))
                    {
                        return false;
                    }

                    // Version.Parse throws on a malformed value. A registry value of 6.1.0
                    // compares below 7.0.0 and yields false.
                    var parsedVersion = Version.Parse(vboxVersion);
                    return parsedVersion >= new Version(major: 7, minor: 0, build: 0);
                }
                finally
                {
                    vboxKeyLocation?.Dispose();
                }
            }
        }
    }
}
