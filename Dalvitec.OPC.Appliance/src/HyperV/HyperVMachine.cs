/*
 * Wraps one Hyper-V VM, known only by its name, and drives it by building PowerShell commands that
 * run through the injected IPowerShell. Nothing is cached: every state check, address lookup and
 * power action queries or acts on the VM at the moment of the call, so two reads can disagree if
 * the VM changes in between. Power actions first read a Can* guard, which runs its own Get-VM
 * through HyperVState, and then issue Start-VM or Stop-VM on a pool thread. When the state does
 * not allow the action, they return false and send no command. Show uses User32 calls to bring an
 * open console window forward, or starts vmconnect.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Dalvitec.OPC.Appliance.Contracts;
using Dalvitec.OPC.Appliance.HyperV.Exceptions;
using Dalvitec.OPC.Appliance.HyperV.Models;
using Dalvitec.OPC.Shell.Contracts;
using Serilog;

namespace Dalvitec.OPC.Appliance.HyperV
{
    /// <summary>
    /// A Hyper-V VM addressed by name; each property reads live state through PowerShell.
    /// </summary>
    public class HyperVMachine : IApplianceMachine
    {
        /// <summary>
        /// SetForegroundWindow, ShowWindow and IsIconic are called only from Show, to bring an
        /// existing console window to the front.
        /// </summary>
        [DllImport("User32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("User32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("User32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        /// <summary>
        /// The ShowWindow command value that restores a minimised window to its earlier size and
        /// position.
        /// </summary>
        private const int SW_RESTORE = 9;

        /// <summary>
        /// This name is the only key for every query, so a VM renamed outside this object is no
        /// longer found, and HyperVState then throws MachineNotFoundException.
        /// </summary>
        private readonly string machineName;
        private readonly IPowerShell powerShell;

        /// <summary>
        /// Null or empty names are rejected here, so the later Replace calls on machineName never
        /// run on null; powerShell is not checked.
        /// </summary>
        public HyperVMachine(string machineName, IPowerShell powerShell)
        {
            if (string.IsNullOrEmpty(machineName)) {
                throw new Exception("Invalid machine name");
            }

            this.machineName = machineName;
            this.powerShell = powerShell;
        }

        public string Name => machineName;

        /// <summary>
        /// A missing VM maps to MISSING instead of throwing.
        /// </summary>
        public ApplianceMachineState State {
            get {
                try {
                    // Only MachineNotFoundException is mapped; the exception for an unknown state
                    // string still propagates to the caller.
                    return MapGeneralisedMachineState(HyperVState);
                } catch (MachineNotFoundException) {
                    return ApplianceMachineState.MISSING;
                }
            }
        }

        public HyperVMachineState HyperVState {
            get {
                // Select State trims the result to the state column; a null result means no VM
                // with this name matched.
                var info = powerShell.Execute<VM>(
                    "Get-VM | Where-Object {$_.Name -eq '" + machineName.Replace("'", "''") + "'} | Select State"
                );

                if (info == null) {
                    throw new MachineNotFoundException();
                }

                try {
                    // Parse throws for a state name the enum lacks, and that becomes the error below.
                    return Enum.Parse<HyperVMachineState>(info.State);
                } catch (Exception e) {
                    throw new Exception("Unknown Hyper-V machine state: " + info.State, e);
                }
            }
        }

        /// <summary>
        /// For example, Saved reads true, so Start issues Start-VM; Running reads false, so Start
        /// returns false without a command.
        /// </summary>
        public bool CanPowerUp => HyperVState switch
        {
            HyperVMachineState.Off => true,
            HyperVMachineState.Saved => true,
            HyperVMachineState.Paused => true,
            HyperVMachineState.FastSaved => true,
            _ => false,
        };

        /// <summary>
        /// Both Shutdown and PowerOff are gated on this, so a Paused VM can be stopped either way.
        /// </summary>
        public bool CanPowerDown => HyperVState switch
        {
            HyperVMachineState.Running => true,
            HyperVMachineState.Paused => true,
            _ => false,
        };

        /// <summary>
        /// Only Running passes, so a Paused VM can be powered down but not reset.
        /// </summary>
        public bool CanReset => HyperVState == HyperVMachineState.Running;

        /// <summary>
        /// Returns the first IPv4 address reported for the VM, or null; unparsable entries are
        /// skipped. Only the first adapter object returned is read.
        /// </summary>
        public string IPAddress {
            get {
                // Here the name goes through powerShell.Escape instead of being wrapped in single
                // quotes with doubled quotes, as the other commands do.
                var command = @"Get-VMNetworkAdapter -VMName " + powerShell.Escape(machineName) + @" | Select IPAddresses";

                VMNetworkAdapter networkAdapter = powerShell.Execute<VMNetworkAdapter>(command);

                if (networkAdapter?.IPAddresses != null) {
                    foreach (var interfaceIPAddressStr in networkAdapter.IPAddresses) {
                        System.Net.IPAddress ipAddress;

                        try {
                            ipAddress = System.Net.IPAddress.Parse(interfaceIPAddressStr);
                        } catch (Exception) {
                            continue;
                        }

                        if (ipAddress.AddressFamily == AddressFamily.InterNetwork) {
                            return interfaceIPAddressStr;
                        }
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Every adapter of the VM is piped to Connect-VMNetworkAdapter, so all of them join the
        /// network's switch; a null network.Name becomes an empty quoted switch name.
        /// </summary>
        public void Attach(IApplianceRuntimeNetwork network)
        {
            Log.Information("Attaching external switch to imported VM");
            powerShell.Execute(
                $"Get-VMNetworkAdapter -VMName '{machineName.Replace("'", "''")}' | Connect-VMNetworkAdapter -SwitchName '{network.Name?.Replace("'", "''")}'"
            );
        }

        public void MountUserData(string isoPath)
        {
            // Each call adds another DVD drive; UnmountUserData later removes all of them
            // together.
            powerShell.Execute($"Add-VMDvdDrive -VMName {powerShell.Escape(machineName)} -Path {powerShell.Escape(isoPath)}");
        }

        public void UnmountUserData(string isoPath)
        {
            // Removes every DVD drive on the VM; isoPath is not used.
            powerShell.Execute($"Get-VMDvdDrive -VMName {powerShell.Escape(machineName)} | Remove-VMDvdDrive");
        }

        /// <summary>
        /// Focuses an open console window, restoring it if minimised, or launches vmconnect when
        /// none is found.
        /// </summary>
        public async Task Show() => await Task.Run(() =>
        {
            // When no window matches, vmconnect is started with the local computer name and the VM
            // name, and the method returns without waiting for the window to appear.
            var handle = GetVMConnectionHandle();

            if (handle == IntPtr.Zero) {
                Process.Start("vmconnect.exe", new[] { Environment.MachineName, machineName });
                return;
            }

            // A minimised window is restored first so that bringing it forward also makes it
            // visible.
            if (IsIconic(handle)) {
                ShowWindow(handle, SW_RESTORE);
            }

            SetForegroundWindow(handle);
        });

        public async Task<bool> Start() => await Task.Run(() =>
        {
            // The guard and the command are separate PowerShell calls. False means only that the
            // state check refused; an exception from Execute propagates through the awaited task.
            if (!CanPowerUp) {
                return false;
            }

            powerShell.Execute(
                $"Start-VM -Name '{machineName.Replace("'", "''")}'"
            );

            return true;
        });

        public async Task<bool> Shutdown() => await Task.Run(() =>
        {
            if (!CanPowerDown) {
                return false;
            }

            // Without -TurnOff, Stop-VM asks the guest to shut down; PowerOff adds -TurnOff to cut
            // power instead.
            powerShell.Execute(
                $"Stop-VM -Name '{machineName.Replace("'", "''")}'"
            );

            return true;
        });

        public async Task<bool> PowerOff() => await Task.Run(() =>
        {
            if (!CanPowerDown) {
                return false;
            }

            powerShell.Execute(
                $"Stop-VM -Name '{machineName.Replace("'", "''")}' -TurnOff"
            );

            return true;
        });

        /// <summary>
        /// Hard reset: turned off then started, only from the Running state.
        /// </summary>
        public async Task<bool> Reset() => await Task.Run(() =>
        {
            if (!CanReset) {
                return false;
            }

            // The two commands run in order; if Start-VM throws after the turn-off succeeded, the
            // VM is left off.
            powerShell.Execute(
                $"Stop-VM -Name '{machineName.Replace("'", "''")}' -TurnOff"
            );

            powerShell.Execute(
                $"Start-VM -Name '{machineName.Replace("'", "''")}'"
            );

            return true;
        });

        /// <summary>
        /// The VM is looked up before removal because its path is unavailable afterwards; info
        /// being null makes deleteFiles fail.
        /// </summary>
        public void Delete(bool deleteFiles = false)
        {
            // Unlike HyperVState, this query keeps the whole VM object, so Path is available for
            // the file deletion below.
            var info = powerShell.Execute<VM>(
                $"Get-VM | Where-Object {{$_.Name -eq '{machineName.Replace("'", "''")}'}}"
            );

            Log.Information("Unregistering VM");
            
            powerShell.Execute<object>(
                $"Remove-VM -Name {powerShell.Escape(machineName)} -Force"
            );

            // Files are removed only when deleteFiles is set and a path was recorded;
            // Directory.Delete with recursive removes the folder and everything under it.
            if (deleteFiles && info.Path != null) {
                Log.Information("Deleting VM files");
                Directory.Delete(info.Path, recursive: true);
            }
        }

        /// <summary>
        /// Paused and saved states count as OFF, matching CanPowerUp accepting them.
        /// </summary>
        private ApplianceMachineState MapGeneralisedMachineState(HyperVMachineState state)
        {
            // For example, Reset maps to STARTING and Pausing to STOPPING; any state not listed
            // maps to UNKNOWN instead of throwing.
            return state switch
            {
                HyperVMachineState.Off => ApplianceMachineState.OFF,
                HyperVMachineState.Saved => ApplianceMachineState.OFF,
                HyperVMachineState.Paused => ApplianceMachineState.OFF,
                HyperVMachineState.FastSaved => ApplianceMachineState.OFF,
                HyperVMachineState.Starting => ApplianceMachineState.STARTING,
                HyperVMachineState.Resuming => ApplianceMachineState.STARTING,
                HyperVMachineState.Reset => ApplianceMachineState.STARTING,
                HyperVMachineState.Running => ApplianceMachineState.RUNNING,
                HyperVMachineState.Saving => ApplianceMachineState.STOPPING,
                HyperVMachineState.Stopping => ApplianceMachineState.STOPPING,
                HyperVMachineState.Pausing => ApplianceMachineState.STOPPING,
                HyperVMachineState.FastSaving => ApplianceMachineState.STOPPING,
                _ => ApplianceMachineState.UNKNOWN,
            };
        }

        private IntPtr GetVMConnectionHandle()
        {
            // Every process is scanned and the first title match wins; processes without a main
            // window have an empty title and never match.
            var processList = Process.GetProcesses();

            foreach (var process in processList)  {
                // Console windows are recognised by the title prefix "<name> on ".
                if (process.MainWindowTitle.StartsWith($"{machineName} on ")) {
                    return process.MainWindowHandle;
                }
            }

            // Zero tells Show that no console is open, so Show starts vmconnect.
            return IntPtr.Zero;
        }
    }
}
