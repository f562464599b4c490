/*
 * Registers every hypervisor probe under the one IVirtualMachine contract, plus a single shared
 * detector, so the container can hand out all probes as a collection.
 */
using Dalvitec.OPC.Bundle.Bootstrapper.VMDetection.Environments;
using Microsoft.Extensions.DependencyInjection;
using Dalvitec.OPC.Bundle.Bootstrapper.VMDetection;
using Dalvitec.OPC.Bundle.Bootstrapper.VMDetection.Contracts;

namespace Dalvitec.OPC.VMDetection.DependencyInjection.Extensions
{
    public static class VMDetectorExtension
    {

        public static void AddVMDetector(this IServiceCollection services)
        {
            // Resolving IEnumerable<IVirtualMachine> yields a new instance of each of these nine
            // probes in the order listed. Resolving a single IVirtualMachine returns only the last
            // one registered.
            services.AddTransient<IVirtualMachine, HyperVMachine>();
            services.AddTransient<IVirtualMachine, QEmuMachine>();
            services.AddTransient<IVirtualMachine, VirtualBoxMachine>();
            services.AddTransient<IVirtualMachine, VirtualPCMachine>();
            services.AddTransient<IVirtualMachine, VMWareMachine>();
            services.AddTransient<IVirtualMachine, VMWarePlayer>();
            services.AddTransient<IVirtualMachine, XenHVMMachine>();
            services.AddTransient<IVirtualMachine, AWSNitroMachine>();
            services.AddTransient<IVirtualMachine, GoogleComputeEngineMachine>();

            services.AddSingleton<IVMDetector, VMDetector>();
        }
    }
}
