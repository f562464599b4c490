using System.Collections.Generic;
using System.Linq;
using Dalvitec.OPC.Bundle.Bootstrapper.VMDetection.Contracts;

namespace Dalvitec.OPC.Bundle.Bootstrapper.VMDetection;

/// <summary>
/// Reads the hardware facts once and asks each registered kind of virtual machine in turn.
/// </summary>
public class VMDetector : IVMDetector
{
    private readonly IEnumerable<IVirtualMachine> virtualMachines;

    public VMDetector(IEnumerable<IVirtualMachine> virtualMachines)
    {
        this.virtualMachines = virtualMachines;
    }

    public VMDetectionResult Detect()
    {
        var facts = HardwareFacts.Read();
        return new VMDetectionResult(facts, virtualMachines.FirstOrDefault(vm => vm.IsDetected(facts))?.HypervisorName);
    }
}

public class VMDetectionResult
{
    private readonly HardwareFacts facts;

    public VMDetectionResult(HardwareFacts facts, string? hypervisorName)
    {
        this.facts = facts;
        HypervisorName = hypervisorName;
    }

    public bool IsVM => HypervisorName != null;

    public string? HypervisorName { get; }

    /// <summary>
    /// The facts read and the verdict, one per line, for the setup log.
    /// </summary>
    public string GenerateReport()
    {
        return string.Join("\n",
            $"Manufacturer: {facts.Manufacturer}",
            $"Model: {facts.Model}",
            $"BIOS vendor: {facts.BiosVendor}",
            $"BIOS version: {facts.BiosVersion}",
            $"System product name: {facts.SystemProductName}",
            $"Virtual machine: {HypervisorName ?? "none detected"}");
    }
}
