using Dalvitec.OPC.Appliance.Contracts;
using Dalvitec.OPC.Appliance.Models;
using Dalvitec.OPC.Configuration;
using Dalvitec.OPC.Shell.Contracts;
using Serilog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using VirtualBoxNative = VirtualBox;
#pragma warning disable CA1416

namespace Dalvitec.OPC.Appliance.VirtualBox
{
    /// <summary>
    /// Manages VirtualBox's host only network
    /// </summary>
    internal class VirtualBoxHostOnlyNetwork : IApplianceRuntimeHostOnlyNetwork
    {
        /// <summary>
        /// Underlying PowerShell runner COM instance
        /// </summary>
        private readonly IPowerShell powershell;

        /// <summary>
        /// Network mode
        /// </summary>
        public NetworkMode Mode { get; } = Configuration.NetworkMode.HOST_ONLY;

        /// <summary>
        /// Name of network
        /// </summary>
        public string Name { get; internal set; } = string.Empty;

        /// <summary>
        /// Initialise new instance of class
        /// </summary>
        /// <param name="powershell"></param>
        public VirtualBoxHostOnlyNetwork(IPowerShell powershell)
        {
            // The name must match the NAT network name searched for in Configure, MapPorts and
            // Delete.
            this.powershell = powershell;
            this.Name = "Dalvitec";
        }

        /// <inheritdoc cref="IApplianceRuntimeNetwork" />
        public uint? InterfaceIndex => null;

        /// <summary>
        /// Create and configure NAT network in VirtualBox network manager, and attach a new nat rule that forwards traffic to the dalvitec hosted machine.
        /// </summary>
        public void Configure(NetworkConfiguration networkConfiguration)
        {
            // Reuses an existing NAT network called Dalvitec so repeated runs do not create
            // duplicates.
            VirtualBoxNative.VirtualBox vbox = new VirtualBoxNative.VirtualBoxClass();

            VirtualBoxNative.INATNetwork? natNetwork = null;

            foreach (var network in (VirtualBoxNative.INATNetwork[])vbox.NATNetworks)
            {
                if (network.NetworkName == "Dalvitec")
                {
                    natNetwork = network;
                    break;
                }
            }

            if (natNetwork is null)
            {
                natNetwork = vbox.CreateNATNetwork("Dalvitec");
            }
            natNetwork.Network = $"{networkConfiguration.NetworkAddress}/{ConvertSubNetToCidr(networkConfiguration.Subnet)}";
            natNetwork.IPv6Enabled = 0;

            // ensure nat network is enabled
            natNetwork.Enabled = 1;
            // No DHCP server is run, so the appliance needs its configured static address.
            natNetwork.NeedDhcpServer = 0;

            // All existing rules are removed first so the three web ports below are the only
            // forwards left.
            foreach (string portForwardRule in natNetwork.PortForwardRules4)
            {
                Log.Information("Removing port forward rule: {0}", portForwardRule);

                // Rule strings begin with the rule name before the first colon, which is the only
                // part removal needs.
                string[] parts = portForwardRule.Split(":", 2);

                Log.Information("Removing rule {0}", parts[0]); // part[0] is the rule name

                natNetwork.RemovePortForwardRule(0, parts[0]);
            }

            foreach (string portForwardRule in natNetwork.PortForwardRules6)
            {
                Log.Information("Removing port forward rule: {0}", portForwardRule);

                string[] parts = portForwardRule.Split(":", 2);

                Log.Information("Removing rule {0}", parts[0]); // part[0] is the rule name

                natNetwork.RemovePortForwardRule(1, parts[0]);
            }

            // Host port and guest port are the same number, and the empty host address listens on
            // every host interface.
            foreach (var port in new ushort[] { 80, 443, 29443 })
            {
                string mappingName = String.Format("PortMap_{0}", port);
                natNetwork.AddPortForwardRule(0, mappingName, VirtualBoxNative.NATProtocol.NATProtocol_TCP, string.Empty, port, networkConfiguration.IPAddress, port);
            }

            // The network is restarted so the new address range and forwarding rules take effect.
            natNetwork.Stop();
            natNetwork.Start();
        }

        /// <summary>
        /// Retrieve the external IP address of the appliance
        /// </summary>
        /// <param name="machine"></param>
        /// <returns></returns>
        public string GetMachineExternalIP(IApplianceMachine machine)
        {
            // Traffic reaches the appliance through the host, so the host's default route address
            // is returned.
            return Host.Network.DefaultRouteIPAddress(powershell);
        }

        /// <summary>
        /// Allow machine traffic through our designated network card
        /// </summary>
        /// <param name="machine">Hyper VM</param>
        public void MapPorts(IApplianceMachine machine, IEnumerable<ushort> ports)
        {
            // Assumes Configure has already created the Dalvitec network; if it is missing, the
            // rule lookup below fails.
            var vbox = new VirtualBoxNative.VirtualBoxClass();

            VirtualBoxNative.INATNetwork? natNetwork = null;

            foreach (var network in (VirtualBoxNative.INATNetwork[])vbox.NATNetworks)
            {
                if (network.NetworkName == "Dalvitec")
                {
                    natNetwork = network;
                    break;
                }
            }

            var existingPortMappings = new Dictionary<string, ushort>();

            foreach (string portForwardRule in natNetwork.PortForwardRules4)
            {
                // Index 3 is taken as the host port field of a rule string.
                var parts = portForwardRule.Split(":");
                // Two rules with the same name would make Add throw.
                existingPortMappings.Add(parts[0], Convert.ToUInt16(parts[3]));
            }

            // Only IPv4 rules are synced; rules whose port is absent from the requested list are
            // removed.
            var removablePortMappings = existingPortMappings.Where(mapping => !ports.Contains(mapping.Value));
            var newPortMappings = ports.Where(
                port => !existingPortMappings.Values.Contains(port)
            ).ToList();

            foreach (var removableMapping in removablePortMappings)
            {
                Log.Information("Removing port map for port {0}", removableMapping.Value);
                natNetwork.RemovePortForwardRule(0, removableMapping.Key);
            }

            if (newPortMappings.Count > 0)
            {
                string ipAddress = machine.IPAddress;
                foreach (var newPortMapping in newPortMappings)
                {
                    Log.Information("Adding port map for port {0}", newPortMapping);
                    string mappingName = String.Format("PortMap_{0}", newPortMapping);
                    // Names follow the PortMap_ pattern, so a leftover rule with the same name and
                    // a different port would clash.
                    natNetwork.AddPortForwardRule(0, mappingName, VirtualBoxNative.NATProtocol.NATProtocol_TCP, string.Empty, newPortMapping, ipAddress, newPortMapping);
                }
            }
        }

        /// <summary>
        /// Delete network
        /// </summary>
        public void Delete()
        {
            var vbox = new VirtualBoxNative.VirtualBoxClass();

            foreach (var network in (VirtualBoxNative.INATNetwork[])vbox.NATNetworks)
            {
                if (network.NetworkName == "Dalvitec")
                {
                    // The network is stopped before removal; deleting a network that does not
                    // exist does nothing.
                    network.Stop();
                    vbox.RemoveNATNetwork(network);
                    break;
                }
            }
        }

        /// <summary>
        /// Converts a subnet to CIDR
        /// </summary>
        /// <param name="subnet"></param>
        /// <returns></returns>
        private static long ConvertSubNetToCidr(string subnet)
        {
            long cidr = 0;

            foreach (byte octet in System.Net.IPAddress.Parse(subnet).GetAddressBytes())
            {
                for (byte value = octet; value > 0; value >>= 1)
                {
                    cidr += value & 1;
                }
            }

            return cidr;
        }
    }
}
