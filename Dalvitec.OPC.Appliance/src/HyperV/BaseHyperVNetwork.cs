/*
 * Gives Hyper-V networks a shared base that stores the PowerShell runner, mode and switch name,
 * and leaves configuration, guest IP lookup and deletion to subclasses. InterfaceIndex chains two
 * PowerShell queries. First it finds the management-OS virtual adapter on the switch named by
 * Name. Then it uses that adapter's device ID to find the host adapter and read its interface
 * index.
 */
using Dalvitec.OPC.Configuration;
using Dalvitec.OPC.Appliance.Contracts;
using Dalvitec.OPC.Shell.Contracts;
using System;
using Dalvitec.OPC.Appliance.HyperV.Models;

namespace Dalvitec.OPC.Appliance.HyperV
{
    public abstract class BaseHyperVNetwork : IApplianceRuntimeNetwork
    {
        protected IPowerShell PowerShell { get; }

        public abstract void Configure(NetworkConfiguration networkConfiguration);

        public abstract string GetMachineExternalIP(IApplianceMachine machine);

        public abstract void Delete();

        public NetworkMode Mode { get; }

        /// <summary>
        /// Settable only from inside this assembly; InterfaceIndex depends on it being the switch
        /// name.
        /// </summary>
        public string Name { get; internal set; }

        /// <summary>
        /// Returns null in three cases: when Name is null or empty, when the switch query exits
        /// non-zero or returns nothing, or when no host adapter has the matching device ID.
        /// </summary>
        public uint? InterfaceIndex
        {
            get
            {
                if (string.IsNullOrEmpty(Name))
                {
                    return null;
                }

                VMNetworkAdapter result = PowerShell.TryExecute<VMNetworkAdapter>($"Get-VMNetworkAdapter -ManagementOS -SwitchName {Name}", out int exitCode);
                if (exitCode != 0 || result is null)
                {
                    return null;
                }

                // Passing false here differs from the TryExecute call above, which reports failure
                // through the exit code instead.
                Dalvitec.OPC.Appliance.Models.NetworkAdapter adapter = PowerShell.Execute<Dalvitec.OPC.Appliance.Models.NetworkAdapter>($"Get-NetAdapter | Where-Object DeviceID -eq '{result.DeviceId}'", false);
                if (adapter is null)
                {
                    return null;
                }

                return adapter.InterfaceIndex;
            }
        }

        public BaseHyperVNetwork(IPowerShell powershell)
        {
            PowerShell = powershell;
        }
    }
}
