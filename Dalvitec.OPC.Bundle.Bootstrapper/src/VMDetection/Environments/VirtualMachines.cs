/*
 * Each kind of virtual machine is a fixed hypervisor name plus a predicate over HardwareFacts
 * built from case-insensitive substring checks. VMDetector asks the kinds in the order they are
 * enumerated and reports the first that matches. Where two predicates can match the same facts,
 * that order decides which name is reported.
 */
using System;
using Dalvitec.OPC.Bundle.Bootstrapper.VMDetection.Contracts;

namespace Dalvitec.OPC.Bundle.Bootstrapper.VMDetection.Environments;

/// <summary>
/// A kind of virtual machine recognised by a test of the hardware facts.
/// </summary>
public abstract class VirtualMachine : IVirtualMachine
{
    /// <summary>
    /// Subclasses supply only a name and a lambda, and IsDetected just invokes it.
    /// </summary>
    private readonly Func<HardwareFacts, bool> test;

    protected VirtualMachine(string hypervisorName, Func<HardwareFacts, bool> test)
    {
        HypervisorName = hypervisorName;
        this.test = test;
    }

    public string HypervisorName { get; }

    public bool IsDetected(HardwareFacts facts) => test(facts);

    /// <summary>
    /// Facts that couldn't be read are empty strings, and an empty string contains no nonempty
    /// text, so an unread fact never matches.
    /// </summary>
    protected static bool Has(string fact, string text) => fact.Contains(text, StringComparison.OrdinalIgnoreCase);
}

public class HyperVMachine : VirtualMachine
{
    /// <summary>
    /// The BIOS version check separates this kind from VirtualPCMachine. Both need "Virtual
    /// Machine" in the model, and a BIOS version containing "VRTUAL" selects VirtualPCMachine
    /// instead.
    /// </summary>
    public HyperVMachine() : base("Microsoft Hyper-V", f => Has(f.Manufacturer, "Microsoft Corporation") && Has(f.Model, "Virtual Machine") && !Has(f.BiosVersion, "VRTUAL")) { }
}

public class VirtualPCMachine : VirtualMachine
{
    public VirtualPCMachine() : base("Microsoft Virtual PC", f => Has(f.Model, "Virtual Machine") && Has(f.BiosVersion, "VRTUAL")) { }
}

public class QEmuMachine : VirtualMachine
{
    /// <summary>
    /// Any one of the three facts is enough here, unlike the kinds that require both manufacturer
    /// and model.
    /// </summary>
    public QEmuMachine() : base("QEMU/KVM", f => Has(f.Manufacturer, "QEMU") || Has(f.SystemProductName, "KVM") || Has(f.BiosVendor, "SeaBIOS")) { }
}

public class VirtualBoxMachine : VirtualMachine
{
    public VirtualBoxMachine() : base("Oracle VirtualBox", f => Has(f.Model, "VirtualBox") || Has(f.Manufacturer, "innotek")) { }
}

public class VMWareMachine : VirtualMachine
{
    /// <summary>
    /// Both manufacturer and model must contain the text, whereas VMWarePlayer below matches on
    /// either the product name or the BIOS version.
    /// </summary>
    public VMWareMachine() : base("VMware", f => Has(f.Manufacturer, "VMware") && Has(f.Model, "VMware")) { }
}

public class VMWarePlayer : VirtualMachine
{
    public VMWarePlayer() : base("VMware Player", f => Has(f.SystemProductName, "VMware") || Has(f.BiosVersion, "VMW")) { }
}

public class XenHVMMachine : VirtualMachine
{
    public XenHVMMachine() : base("Xen HVM", f => Has(f.Manufacturer, "Xen") || Has(f.Model, "HVM domU")) { }
}

public class AWSNitroMachine : VirtualMachine
{
    public AWSNitroMachine() : base("Amazon EC2 (Nitro)", f => Has(f.Manufacturer, "Amazon EC2") || Has(f.BiosVendor, "Amazon EC2")) { }
}

public class GoogleComputeEngineMachine : VirtualMachine
{
    public GoogleComputeEngineMachine() : base("Google Compute Engine", f => Has(f.Manufacturer, "Google") && Has(f.Model, "Google Compute Engine")) { }
}
