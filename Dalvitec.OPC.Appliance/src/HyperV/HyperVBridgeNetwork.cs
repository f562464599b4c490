/*
 * Sets up bridged networking for Hyper-V appliances. If the host already has an external virtual
 * switch, the first one found is reused; otherwise a switch named External Switch is created and
 * bound to the first connected adapter that is not itself virtual. The chosen switch name is kept
 * in Name. A bridged machine gets an address directly on the host's network, so its external IP is
 * simply the machine's own IP. Delete leaves the switch in place.
 */
using System;
using System.Collections.Generic;
using Dalvitec.OPC.Appliance.Contracts;
using Dalvitec.OPC.Appliance.HyperV.Models;
using Dalvitec.OPC.Appliance.Models;
using Dalvitec.OPC.Host;
using Dalvitec.OPC.Shell.Contracts;
using Serilog;

namespace Dalvitec.OPC.Appliance.HyperV
{
    public class HyperVBridgeNetwork : BaseHyperVNetwork
    {
        public HyperVBridgeNetwork(IPowerShell powershell) : base(powershell) { }

        public override void Configure(NetworkConfiguration networkConfiguration)
        {
            Log.Information("Checking for existing external VM switch");
            var externalSwitches = PowerShell.Execute<List<VMSwitch>>("Get-VMSwitch | Where-Object { $_.SwitchType -eq 'External' }");
            // Returning early means the NetAdapter query and switch creation run only when no
            // external switch exists.
            if (externalSwitches.Count > 0) {
                Log.Information("{0} external switches found. Using found: {1}", externalSwitches.Count, externalSwitches[0].Name);

                Name = externalSwitches[0].Name;
                return;
            }

            Log.Information("No external switch found. A new one will be created.");

            string adapterInterfaceDescription = null;

            Log.Information("Fetching list of network adapters on the computer");
            List<NetworkAdapter> networkAdapters = PowerShell.Execute<List<NetworkAdapter>>("Get-NetAdapter | Where-Object { $_.Status -eq 'Up' }");
            Log.Information("Iterating network adapters");
            foreach (var adapter in networkAdapters) 
            {
                // Adapters whose description mentions VirtualBox or Hyper-V are skipped, so the
                // new switch binds to a physical adapter rather than another virtual one.
                if (adapter.InterfaceDescription?.Contains("VirtualBox") != true 
                    && adapter.InterfaceDescription?.Contains("Hyper-V") != true) 
                {
                    Log.Information("Found network adapter that matches criteria: {0}", adapter.InterfaceDescription);
                    adapterInterfaceDescription = adapter.InterfaceDescription;
                    break;
                }
            }

            if (adapterInterfaceDescription == null) {
                throw new Exception("Unable to find network adapter to bind new external virtual switch to.");
            }

            Log.Information("Creating new external switch");
            Name = "External Switch";

            PowerShell.Execute($"New-VMSwitch '{Name}' -NetAdapterInterfaceDescription '{adapterInterfaceDescription}'");
        }

        public override string GetMachineExternalIP(IApplianceMachine machine) => machine.IPAddress;

        /// <summary>
        /// Does nothing, so a reused or newly created external switch outlives the appliance.
        /// </summary>
        public override void Delete() { }
    }
}
