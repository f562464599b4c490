using Dalvitec.OPC.Appliance.Contracts;
using Dalvitec.OPC.Appliance.Models;
using Dalvitec.OPC.Configuration;
using Dalvitec.OPC.Shell.Contracts;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using VirtualBoxNative = VirtualBox;
#pragma warning disable CA1416

namespace Dalvitec.OPC.Appliance.VirtualBox
{
    /// <summary>
    /// Manages VirtualBox bridged network
    /// </summary>
    internal class VirtualBoxBridgeNetwork : IApplianceRuntimeNetwork
    {
        /// <summary>
        /// Underlying PowerShell runner COM instance
        /// </summary>
        private readonly IPowerShell powershell;

        /// <summary>
        /// Network mode
        /// </summary>
        public NetworkMode Mode { get; } = Configuration.NetworkMode.BRIDGED;

        /// <summary>
        /// Name of network
        /// </summary>
        public string Name { get; internal set; } = string.Empty;

        /// <summary>
        /// Initialise new instance of class
        /// </summary>
        /// <param name="powershell"></param>
        public VirtualBoxBridgeNetwork(IPowerShell powershell)
        {
            // The network name stays empty until Configure picks an adapter.
            this.powershell = powershell;
        }

        /// <summary>
        /// Retrieve index of interface to bind VirtualBox network to
        /// </summary>
        /// <returns></returns>
        public uint? InterfaceIndex { get; }

        /// <summary>
        /// Configure network
        /// </summary>
        /// <exception cref="Exception"></exception>
        public void Configure(NetworkConfiguration networkConfiguration)
        {
            // Binds to the first adapter that is up and not a VirtualBox adapter; adapter order
            // comes from Get-NetAdapter output.
            string? networkAdapter = null;

            Log.Information("Fetching list of network adapters on the computer");

            var networkAdapters = this.powershell.Execute<List<NetworkAdapter>>(
                "Get-NetAdapter | Where-Object { $_.Status -eq 'Up' }"
            );

            Log.Information("Iterating network adapters");
            foreach (NetworkAdapter networkDevice in networkAdapters)
            {
                // Adapters with no description are passed over, like VirtualBox's own.
                if (networkDevice.InterfaceDescription is { } description && !description.Contains("VirtualBox"))
                {
                    Log.Information("Found network adapter that matches criteria: {0}", networkDevice.InterfaceDescription);
                    networkAdapter = networkDevice.InterfaceDescription;
                    break;
                }
            }

            if (networkAdapter is null)
            {
                throw new Exception("Unable to find network adapter to bind VirtualBox nic to.");
            }

            this.Name = networkAdapter;
        }

        /// <summary>
        /// Retrieve the external IP address of the appliance
        /// </summary>
        /// <param name="machine"></param>
        /// <returns></returns>
        public string GetMachineExternalIP(IApplianceMachine machine)
        {
            // On a bridged network the appliance is reached directly at its own address.
            return machine.IPAddress;
        }

        /// <summary>
        /// Delete network
        /// </summary>
        public void Delete()
        {
        }
    }
}
