/*
 * Wraps one named VirtualBox VM through the VirtualBox COM API for start, stop, reset, delete,
 * network attachment and DVD mounting. Every operation that touches a session holds vmLock. It
 * opens a fresh session, locks the machine shared (for console actions and reads) or write (for
 * settings changes), and unlocks in a finally block only if the lock was actually taken. Power
 * operations run on the thread pool and first check the Can* properties, returning false when the
 * raw VirtualBox state does not allow them. State maps raw states to the appliance's generic
 * states.
 */
using Dalvitec.OPC.Appliance.Contracts;
using Dalvitec.OPC.Configuration;
using Dalvitec.OPC.Shell.Contracts;
using Serilog;
using VirtualBox;

namespace Dalvitec.OPC.Appliance.VirtualBox
{
    public class VirtualBoxMachine : IApplianceMachine
    {
        /// <summary>
        /// Serialises operations through this instance only; another VirtualBoxMachine created for
        /// the same VM has its own lock.
        /// </summary>
        private readonly object vmLock = new object();

        private readonly global::VirtualBox.VirtualBox hypervisor;
        /// <summary>
        /// Resolved once in the constructor, so the name must already be registered with VirtualBox
        /// when this object is built.
        /// </summary>
        private readonly IMachine vboxMachine;
        private readonly IPowerShell powerShell;

        /// <summary>
        /// Each instance creates its own VirtualBox COM client and looks the machine up by name.
        /// </summary>
        public VirtualBoxMachine(string machineName, IPowerShell powerShell)
        {
            this.powerShell = powerShell;
            hypervisor = new global::VirtualBox.VirtualBoxClass();
            vboxMachine = hypervisor.FindMachine(machineName);
        }

        /// <summary>
        /// Throws for any raw state not listed in MapGeneralisedMachineState, so callers reading
        /// State can see an exception.
        /// </summary>
        public ApplianceMachineState State
        {
            get
            {
                return MapGeneralisedMachineState(VirtualBoxState);
            }
        }

        public MachineState VirtualBoxState
        {
            get => vboxMachine.State;
        }

        /// <summary>
        /// Reads the guest property holding the IPv4 address of the first guest network interface;
        /// that property only has a value when the guest publishes it.
        /// </summary>
        public string IPAddress
        {
            get
            {
                lock (vmLock)
                {
                    global::VirtualBox.Session session = new global::VirtualBox.SessionClass();
                    try
                    {
                        // A shared lock is enough for reading a guest property and can coexist
                        // with the running VM's own session.
                        vboxMachine.LockMachine(session, global::VirtualBox.LockType.LockType_Shared);
                        string ipAddress = session.Machine.GetGuestPropertyValue("/VirtualBox/GuestInfo/Net/0/V4/IP");
                        // An empty or whitespace property value is reported as null, the same as
                        // the two failure cases below.
                        return !string.IsNullOrWhiteSpace(ipAddress) ? ipAddress : null;
                    }
                    catch (UnauthorizedAccessException unAuthEx)
                    {
                        return null;
                    }
                    catch (System.Runtime.InteropServices.COMException virtualBoxCommunicationException)
                    {
                        return null;
                    }
                    finally
                    {
                        // LockMachine may have thrown before the session was locked, so the unlock
                        // is guarded to avoid a second error in finally.
                        if (session.State == global::VirtualBox.SessionState.SessionState_Locked)
                            session.UnlockMachine();
                    }
                }
            }
        }

        /// <summary>
        /// PoweredOff, Saved and Aborted are the states from which LaunchVMProcess can start the
        /// VM.
        /// </summary>
        public bool CanPowerUp
        {
            get => vboxMachine.State == MachineState.MachineState_PoweredOff
                || vboxMachine.State == MachineState.MachineState_Saved
                || vboxMachine.State == MachineState.MachineState_Aborted;
        }

        public bool CanPowerDown
        {
            get => vboxMachine.State == MachineState.MachineState_Stuck
                || vboxMachine.State == MachineState.MachineState_Running
                || vboxMachine.State == MachineState.MachineState_Paused;
        }

        public bool CanReset
        {
            get => vboxMachine.State == MachineState.MachineState_Running;
        }

        public bool CanShow
        {
            get => vboxMachine.State == MachineState.MachineState_Running;
        }

        /// <summary>
        /// Opens the running VM in a separate UI window. The flag computed inside the lambda is
        /// discarded, so callers cannot tell a skipped call from a successful one.
        /// </summary>
        public async Task Show()
        {
            await Task.Run(() =>
            {
                lock (vmLock)
                {
                    if (!CanShow)
                        return false;

                    global::VirtualBox.Session session = new global::VirtualBox.SessionClass();

                    try
                    {
                        // The "separate" frontend attaches a UI to an already running VM;
                        // WaitForCompletion(-1) blocks with no timeout.
                        vboxMachine.LaunchVMProcess(session, "separate", null).WaitForCompletion(-1);
                    }
                    finally
                    {
                        if (session.State == global::VirtualBox.SessionState.SessionState_Locked)
                            session.UnlockMachine();
                    }

                    return true;
                }
            });
        }

        /// <summary>
        /// Sends an ACPI power-button press. vmLock stays held for the whole wait, so other calls
        /// on this instance block meanwhile.
        /// </summary>
        public async Task<bool> Shutdown()
        {
            return await Task.Run(() =>
            {
                lock (vmLock)
                {
                    if (!CanPowerDown)
                        return false;

                    global::VirtualBox.Session session = new global::VirtualBox.SessionClass();

                    try
                    {
                        vboxMachine.LockMachine(session, global::VirtualBox.LockType.LockType_Shared);
                        session.Console.PowerButton();

                        // Polls once per second for up to 30000 ms, then always sleeps a further
                        // 10000 ms. A guest that stops after 5 s returns in about 16 s; one that
                        // never stops returns true after about 40 s.
                        System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();

                        while (CanPowerDown && timer.ElapsedMilliseconds < 30000)
                        {
                            Thread.Sleep(1000);
                        }

                        Thread.Sleep(10000);
                    }
                    finally
                    {
                        if (session.State == global::VirtualBox.SessionState.SessionState_Locked)
                            session.UnlockMachine();
                    }

                    return true;
                }
            });
        }

        /// <summary>
        /// Cuts power at once instead of asking the guest, then waits with the same 30 s polling
        /// and 10 s pause as Shutdown.
        /// </summary>
        public async Task<bool> PowerOff()
        {
            return await Task.Run(() => {
                lock (vmLock)
                {
                    if (!CanPowerDown)
                        return false;

                    global::VirtualBox.Session session = new global::VirtualBox.SessionClass();

                    try
                    {
                        vboxMachine.LockMachine(session, global::VirtualBox.LockType.LockType_Shared);
                        session.Console.PowerDown();

                        System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();

                        while (CanPowerDown && timer.ElapsedMilliseconds < 30000)
                        {
                            Thread.Sleep(1000);
                        }

                        Thread.Sleep(10000);
                    }
                    finally
                    {
                        if (session.State == global::VirtualBox.SessionState.SessionState_Locked)
                            session.UnlockMachine();
                    }

                    return true;
                }
            });
        }

        /// <summary>
        /// Starts the VM with no UI window.
        /// </summary>
        public async Task<bool> Start()
        {
            return await Task.Run(() =>
            {
                lock (vmLock)
                {
                    if (!CanPowerUp)
                        return false;

                    global::VirtualBox.Session session = new global::VirtualBox.SessionClass();

                    try
                    {
                        // A session launched this way ends up locked, which is why the finally
                        // block still unlocks it.
                        vboxMachine.LaunchVMProcess(session, "headless", null).WaitForCompletion(-1);
                    }
                    finally
                    {
                        if (session.State == global::VirtualBox.SessionState.SessionState_Locked)
                            session.UnlockMachine();
                    }

                    return true;
                }
            });
        }

        /// <summary>
        /// Hard-resets the VM, which is allowed only while it is Running; unlike the power-down
        /// paths, it does not wait.
        /// </summary>
        public async Task<bool> Reset()
        {
            return await Task.Run(() =>
            {
                lock (vmLock)
                {
                    if (!CanReset)
                        return false;

                    global::VirtualBox.Session session = new global::VirtualBox.SessionClass();

                    try
                    {
                        vboxMachine.LockMachine(session, global::VirtualBox.LockType.LockType_Shared);
                        session.Console.Reset();
                    }
                    finally
                    {
                        if (session.State == global::VirtualBox.SessionState.SessionState_Locked)
                            session.UnlockMachine();
                    }

                    return true;
                }
            });
        }

        /// <summary>
        /// With deleteFiles, the full cleanup mode makes Unregister return the attached disks so
        /// that DeleteConfig removes them too. Otherwise the media are detached and none are
        /// returned, so only the VM configuration is deleted.
        /// </summary>
        public void Delete(bool deleteFiles = false)
        {
            lock (vmLock)
            {
                CleanupMode mode = deleteFiles ? CleanupMode.CleanupMode_Full : CleanupMode.CleanupMode_DetachAllReturnNone;
                IMedium[] disks = (IMedium[])vboxMachine.Unregister(mode);
                var deleteProgress = vboxMachine.DeleteConfig(disks);
                deleteProgress.WaitForCompletion(-1);
                // A failed delete is only logged; the method returns normally and the caller gets
                // no error.
                if (deleteProgress.ResultCode != 0)
                {
                    Log.Error("Failed to delete VM");
                    if (deleteProgress.ErrorInfo is not null)
                    {
                        Log.Error("Component {0} reported error: {1}", deleteProgress.ErrorInfo.Component, deleteProgress.ErrorInfo.Text);
                    }
                }
            }
        }

        /// <summary>
        /// Changing adapter settings needs a write lock, so this fails while another session holds
        /// the machine locked.
        /// </summary>
        public void Attach(IApplianceRuntimeNetwork network)
        {
            lock (vmLock)
            {
                global::VirtualBox.Session session = new global::VirtualBox.SessionClass();
                try
                {
                    vboxMachine.LockMachine(session, global::VirtualBox.LockType.LockType_Write);

                    // Only adapter slot 0 is reconfigured; other adapters keep their current
                    // attachment.
                    INetworkAdapter adapter = session.Machine.GetNetworkAdapter(0);
                    if (network.Mode == NetworkMode.BRIDGED)
                    {
                        adapter.AttachmentType = NetworkAttachmentType.NetworkAttachmentType_Bridged;
                        adapter.BridgedInterface = network.Name;
                    }
                    else if (network.Mode == NetworkMode.HOST_ONLY || network.Mode == NetworkMode.NAT)
                    {
                        // Host-only and NAT modes both become a NAT network attachment named after
                        // the network, matching the runtime that hands out the same network class
                        // for both modes.
                        adapter.AttachmentType = NetworkAttachmentType.NetworkAttachmentType_NATNetwork;
                        adapter.NATNetwork = network.Name;
                    }
                    else
                    {
                        // Thrown inside the try, so the finally block still releases the write
                        // lock without saving settings.
                        throw new Exception("Unsupported network mode");
                    }

                    // Without SaveSettings, the change would not persist after the write session
                    // is unlocked.
                    session.Machine.SaveSettings();
                }
                finally
                {
                    if (session.State == global::VirtualBox.SessionState.SessionState_Locked)
                        session.UnlockMachine();
                }
            }
        }

        /// <summary>
        /// Attaches the ISO as a DVD in the first free slot of an IDE or SATA controller. If no
        /// slot is free, nothing is attached and no error is raised.
        /// </summary>
        public void MountUserData(string isoPath)
        {
            lock (vmLock)
            {
                // The medium is opened read-only before the session is locked; opening does not
                // need the machine lock.
                IMedium isoFile = hypervisor.OpenMedium(isoPath, global::VirtualBox.DeviceType.DeviceType_DVD, global::VirtualBox.AccessMode.AccessMode_ReadOnly, 0);
                global::VirtualBox.Session session = new global::VirtualBox.SessionClass();
                try
                {
                    vboxMachine.LockMachine(session, global::VirtualBox.LockType.LockType_Write);
                    foreach (IStorageController controller in session.Machine.StorageControllers)
                    {
                        if (controller.Bus == StorageBus.StorageBus_IDE || controller.Bus == StorageBus.StorageBus_SATA)
                        {
                            IMediumAttachment[] attachments = (IMediumAttachment[])session.Machine.GetMediumAttachmentsOfController(controller.Name);
                            // Scans ports, then devices within each port, for an unused slot. With
                            // two ports of two devices each and (0,0) and (0,1) taken, the ISO
                            // lands at port 1, device 0.
                            for (int port = 0; port < controller.MaxPortCount; port++)
                            {
                                for (int device = 0; device < controller.MaxDevicesPerPortCount; device++)
                                {
                                    if (attachments.FirstOrDefault(attachment => attachment.Port == port && attachment.Device == device) == null)
                                    {
                                        session.Machine.AttachDevice(controller.Name, port, device, DeviceType.DeviceType_DVD, isoFile);
                                        session.Machine.SaveSettings();
                                        // Returning right after the first attachment makes sure
                                        // the ISO is mounted only once.
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    if (session.State == global::VirtualBox.SessionState.SessionState_Locked)
                        session.UnlockMachine();
                }
            }
        }

        /// <summary>
        /// Detaches only the first DVD attachment whose medium location equals isoPath exactly,
        /// checking controllers in order; other copies of the same ISO stay attached.
        /// </summary>
        public void UnmountUserData(string isoPath) {
            lock (vmLock)
            {
                global::VirtualBox.Session session = new global::VirtualBox.SessionClass();
                try
                {
                    vboxMachine.LockMachine(session, global::VirtualBox.LockType.LockType_Write);
                    foreach (IStorageController controller in session.Machine.StorageControllers)
                    {
                        if (controller.Bus == StorageBus.StorageBus_IDE || controller.Bus == StorageBus.StorageBus_SATA)
                        {
                            // Attachments with no medium, such as an empty drive, are skipped
                            // before their device type is read.
                            IMediumAttachment dvdMount = ((IMediumAttachment[])session.Machine.GetMediumAttachmentsOfController(controller.Name))
                                .FirstOrDefault(attachment => attachment.Medium is not null && attachment.Medium.DeviceType == DeviceType.DeviceType_DVD && attachment.Medium.Location == isoPath);

                            if (dvdMount is not null)
                            {
                                session.Machine.DetachDevice(controller.Name, dvdMount.Port, dvdMount.Device);
                                session.Machine.SaveSettings();
                                return;
                            }
                        }
                    }
                }
                finally
                {
                    if (session.State == global::VirtualBox.SessionState.SessionState_Locked)
                        session.UnlockMachine();
                }
            }
        }

        /// <summary>
        /// Collapses the raw states into four generic ones. Paused and Saved count as OFF, Stuck
        /// counts as UNKNOWN, and transitional starting states count as RUNNING. Any state not
        /// listed throws.
        /// </summary>
        private ApplianceMachineState MapGeneralisedMachineState(MachineState state)
        {
            return state switch
            {
                MachineState.MachineState_PoweredOff => ApplianceMachineState.OFF,
                MachineState.MachineState_Aborted => ApplianceMachineState.OFF,
                MachineState.MachineState_Stuck => ApplianceMachineState.UNKNOWN,
                MachineState.MachineState_Paused => ApplianceMachineState.OFF,
                MachineState.MachineState_Saved => ApplianceMachineState.OFF,
                MachineState.MachineState_Starting => ApplianceMachineState.RUNNING,
                MachineState.MachineState_Restoring => ApplianceMachineState.RUNNING,
                MachineState.MachineState_Running => ApplianceMachineState.RUNNING,
                MachineState.MachineState_Stopping => ApplianceMachineState.STOPPING,
                MachineState.MachineState_Saving => ApplianceMachineState.STOPPING,
                _ => throw new Exception("Unrecognised VirtualBox machine state when attempting to generalise state")
            };
        }
    }
}
