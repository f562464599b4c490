namespace Dalvitec.OPC.Bundle.Bootstrapper.VMDetection.Contracts;

/// <summary>
/// Tells whether this computer is itself a virtual machine.
/// </summary>
public interface IVMDetector
{
    VMDetectionResult Detect();
}

/// <summary>
/// One kind of virtual machine, recognised by the hardware facts its hypervisor presents.
/// </summary>
public interface IVirtualMachine
{
    string HypervisorName { get; }

    bool IsDetected(HardwareFacts facts);
}
