/*
 * Contract for one virtual machine: its state and IP address, attaching a network, mounting and
 * unmounting user-data ISO images, asynchronous power operations that report success, and
 * deletion.
 */
using Dalvitec.OPC.Appliance.Models;

namespace Dalvitec.OPC.Appliance.Contracts;

public interface IApplianceMachine
{
    ApplianceMachineState State { get; }
    string IPAddress { get; }

    void Attach(IApplianceRuntimeNetwork network);
    void MountUserData(string isoPath);
    void UnmountUserData(string isoPath);

    Task Show();

    Task<bool> Start();
    Task<bool> Shutdown();
    Task<bool> PowerOff();
    Task<bool> Reset();

    void Delete(bool deleteFiles = false);
}
