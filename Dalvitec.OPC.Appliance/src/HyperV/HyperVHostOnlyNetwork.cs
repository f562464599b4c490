/*
 * Builds a host-only network for the Hyper-V appliance. It is made of an internal virtual switch
 * named Dalvitec, a host adapter address that acts as the gateway, and a Windows NAT of the same
 * name that forwards selected TCP ports to the machine. Configure rebuilds the adapter addresses,
 * the NAT and its port mappings from the given configuration each time it runs. MapPorts later
 * reconciles the forwarded ports with a wanted set. Delete removes the switch, the mappings and
 * the NAT, ignoring individual failures. From outside, the machine is reached through the host's
 * default-route address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Dalvitec.OPC.Appliance.Contracts;
using Dalvitec.OPC.Appliance.HyperV.Models;
using Dalvitec.OPC.Appliance.Models;
using Dalvitec.OPC.Shell.Contracts;
using Serilog;

namespace Dalvitec.OPC.Appliance.HyperV
{
    internal class HyperVHostOnlyNetwork : BaseHyperVNetwork, IApplianceRuntimeHostOnlyNetwork
    {
        private const string SWITCH_NAME = "Dalvitec";
        private const string ADD_PORT_MAP_CMD_TEMPLATE = "Add-NetNatStaticMapping -NatName {0} -Protocol TCP -ExternalIPAddress 0.0.0.0/0 -ExternalPort {2} -InternalIPAddress {1} -InternalPort {2}";
        private const string REMOVE_PORT_MAP_CMD_TEMPLATE = "Remove-NetNatStaticMapping -NatName {0} -StaticMappingID {1} -Confirm:$false";
        private const string REMOVE_ALL_PORT_MAP_CMD_TEMPLATE = "Remove-NetNatStaticMapping -NatName {0} -Confirm:$false";

        public HyperVHostOnlyNetwork(IPowerShell powershell) : base(powershell)
        {
            Name = SWITCH_NAME;
        }

        public override void Configure(NetworkConfiguration networkConfiguration)
        {
            Log.Information("Checking for existing internal VM switch");
            var exists = PowerShell.Execute<List<VMSwitch>>(
                $"Get-VMSwitch | Where-Object {{ $_.Name -eq '{Name}' }}"
            ).Count > 0;

            if (!exists) {
                PowerShell.Execute($"New-VMSwitch -Name '{Name}' -SwitchType Internal");
            }

            // Waits ten seconds so the host-side adapter for the switch is present before the
            // lookup below. The wait also happens when the switch already existed.
            Thread.Sleep(10000);

            Log.Information("Looking for existing network adapter");
            // The host adapter name is hard-coded to match SWITCH_NAME rather than built from
            // Name.
            var networkAdapter = PowerShell.Execute<NetworkAdapter>(
                $"Get-NetAdapter | Where-Object {{ $_.Name -eq 'vEthernet (Dalvitec)' }}"
            );

            Log.Information("Listing existing adapter IP addresses");
            // Every existing IPv4 address is removed first, so the adapter ends up holding only
            // the gateway address.
            foreach (var existingAdapterAddress in PowerShell.Execute<List<AdapterIPAddress>>(
                $"Get-NetIPAddress -InterfaceIndex {networkAdapter.InterfaceIndex} -AddressFamily IPv4"
            )) {
                Log.Information("Removing IP address {0}", existingAdapterAddress.IPAddress);
                PowerShell.Execute(
                    $"Remove-NetIPAddress -InterfaceIndex {networkAdapter.InterfaceIndex} -IPAddress {existingAdapterAddress.IPAddress} -Confirm:$false"
                );
            }

            Log.Information("Assigning new IP address to adapter: {0}", networkConfiguration.GatewayIPAddress);
            PowerShell.Execute(
                $"New-NetIPAddress -InterfaceIndex {networkAdapter.InterfaceIndex} -IPAddress {networkConfiguration.GatewayIPAddress} -PrefixLength {System.Net.IPNetwork2.ToCidr(IPAddress.Parse(networkConfiguration.Subnet))} -AddressFamily IPv4"
            );

            Log.Information("Recreating NAT for adapter");
            var existingNat = PowerShell.Execute<NAT>(
                $"Get-NetNat | Where-Object {{ $_.Name -eq '{Name}' }}"
            );

            // The NAT is dropped and recreated so its internal prefix always matches the current
            // configuration.
            if (existingNat != null) {
                Log.Information("Existing NAT found, deleting");
                PowerShell.Execute(
                    $"Remove-NetNat -Name {Name} -Confirm:$false"
                );
            }

            PowerShell.Execute(
                $"New-NetNat -Name {Name} -InternalIPInterfaceAddressPrefix {networkConfiguration.NetworkAddress}/{System.Net.IPNetwork2.ToCidr(IPAddress.Parse(networkConfiguration.Subnet))}"
            );

            // Clears leftover mappings before the fixed ports are added; any failure here is
            // ignored.
            try {
                PowerShell.Execute(string.Format(REMOVE_ALL_PORT_MAP_CMD_TEMPLATE, Name));
            } catch (Exception) { }

            // Forwards the fixed ports 80, 443 and 29443 to the machine address taken from the
            // configuration.
            var ports = new ushort[] { 80, 443, 29443 };

            foreach (var port in ports) {
                Log.Information("Adding static port forward for port {0}", port);
                PowerShell.Execute(string.Format(ADD_PORT_MAP_CMD_TEMPLATE, Name, networkConfiguration.IPAddress, port));
            }
        }

        public override string GetMachineExternalIP(IApplianceMachine machine) => Dalvitec.OPC.Host.Network.DefaultRouteIPAddress(PowerShell);

        /// <summary>
        /// Reconciles the NAT mappings with the wanted ports, matching by external port only.
        /// Mappings for unwanted ports are removed, wanted ports without a mapping are added, and
        /// ports that are already mapped are left alone. For example, existing 80 and 8080 with
        /// wanted 80 and 443 removes 8080 and adds 443.
        /// </summary>
        public void MapPorts(IApplianceMachine machine, IEnumerable<ushort> ports)
        {
            List<NetNATStaticMapping> existingPortMappings = null;

            // If listing the mappings fails, the method proceeds as if none exist.
            try {
                existingPortMappings = PowerShell.Execute<List<NetNATStaticMapping>>(
                    string.Format("Get-NetNATStaticMapping -NatName {0}", Name)
                );
            } catch (Exception) {
                existingPortMappings = new List<NetNATStaticMapping>();
            }

            // stalePortMappings is evaluated lazily by the loop below. newPorts is materialised
            // with ToList so its Count can be checked.
            var stalePortMappings = existingPortMappings.Where<NetNATStaticMapping>(mapping => !ports.Contains(mapping.ExternalPort));
            var newPorts = ports.Where(port => existingPortMappings.Find(mapping => mapping.ExternalPort == port) == null).ToList();

            foreach (var stalePortMapping in stalePortMappings) {
                Log.Information("Removing port map for port {0}", stalePortMapping.ExternalPort);

                // Each removal is tried up to three times, 100 ms apart; after the third failure
                // the exception propagates.
                var retryCount = 1;

                while (true) {
                    try {
                        PowerShell.Execute(
                            string.Format(REMOVE_PORT_MAP_CMD_TEMPLATE, Name, stalePortMapping.StaticMappingID)
                        );

                        break;
                    } catch (Exception) {
                        if (retryCount >= 3) {
                            throw;
                        }

                        retryCount++;
                        Thread.Sleep(100);
                    }
                }
            }

            if (newPorts.Count > 0) {
                // The machine address is read once, and only when at least one port has to be
                // added.
                var machineIPAddress = machine.IPAddress;

                foreach (var newPort in newPorts) {
                    Log.Information("Adding port map for port {0}", newPort);

                    // Each addition gets the same three-attempt retry as removal.
                    var retryCount = 1;

                    while (true) {
                        try {
                            PowerShell.Execute(
                                string.Format(ADD_PORT_MAP_CMD_TEMPLATE, Name, machineIPAddress, newPort)
                            );

                            break;
                        } catch (Exception) {
                            if (retryCount >= 3) {
                                throw;
                            }

                            retryCount++;
                            Thread.Sleep(100);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each step has its own try, so a failure does not stop the later steps and the method
        /// never throws.
        /// </summary>
        public override void Delete()
        {
            try {
                Log.Information("Removing vSwitch");

                PowerShell.Execute(
                    $"Remove-VMSwitch -Name {Name} -Force -Confirm:$false"
                );
            } catch (Exception) { }

            try {
                Log.Information("Removing NetNAT static mappings");

                PowerShell.Execute(
                    string.Format(REMOVE_ALL_PORT_MAP_CMD_TEMPLATE, Name)
                );
            } catch (Exception) { }

            try {
                Log.Information("Removing NetNAT");

                PowerShell.Execute(
                    $"Remove-NetNat -Name {Name} -Confirm:$false"
                );
            } catch (Exception) { }
        }
    }
}
