/*
 * Maps a runtime type to an ApplianceRuntimeConfiguration by copying the download URL, local file
 * name and storage path from the matching options section, Hyper-V or VirtualBox. Any other type,
 * UNKNOWN included, raises ArgumentException.
 */
using System;
using Dalvitec.OPC.Appliance.Contracts;
using Dalvitec.OPC.Configuration;
using Dalvitec.OPC.Configuration.Options;
using Microsoft.Extensions.Options;

namespace Dalvitec.OPC.Appliance
{
    /// <summary>
    /// Implements IApplianceRuntimeConfigurationFactory, the interface through which both
    /// ApplianceRuntimeFactory and RuntimeDetector ask for a configuration.
    /// </summary>
    public class ApplianceRuntimeConfigurationFactory : IApplianceRuntimeConfigurationFactory
    {
        private readonly IOptions<HyperVOptions> hypervOptions;

        private readonly IOptions<VirtualBoxOptions> virtualboxOptions;

        public ApplianceRuntimeConfigurationFactory(
            IOptions<HyperVOptions> hypervOptions,
            IOptions<VirtualBoxOptions> virtualboxOptions
        )
        {
            this.hypervOptions = hypervOptions;
            this.virtualboxOptions = virtualboxOptions;
        }

        /// <summary>
        /// A new configuration object is built on each call; the three strings are copied as they
        /// stand, with no check for empty values.
        /// </summary>
        public ApplianceRuntimeConfiguration Get(ApplianceRuntimeType runtimeType)
        {
            return runtimeType switch
            {
                ApplianceRuntimeType.HYPERV => new ApplianceRuntimeConfiguration
                {
                    DownloadUrl = hypervOptions.Value.ApplianceDownloadUrl,
                    LocalFileName = hypervOptions.Value.ApplianceLocalFileName,
                    StoragePath = hypervOptions.Value.ApplianceStoragePath,
                },
                ApplianceRuntimeType.VIRTUALBOX => new ApplianceRuntimeConfiguration
                {
                    DownloadUrl = virtualboxOptions.Value.ApplianceDownloadUrl,
                    LocalFileName = virtualboxOptions.Value.ApplianceLocalFileName,
                    StoragePath = virtualboxOptions.Value.ApplianceStoragePath,
                },
                _ => throw new ArgumentException("Unsupported runtime type: " + runtimeType.ToString()),
            };
        }
    }
}
