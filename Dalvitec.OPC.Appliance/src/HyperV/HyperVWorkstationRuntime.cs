/*
 * Hyper-V runtime for Windows client editions. It relies on BaseHyperVRuntime for machine lookup,
 * import and networking, and adds the installed check and the optional-feature install.
 */
using System.Collections.Generic;
using System.Threading;
using Dalvitec.OPC.Appliance.Contracts;
using Dalvitec.OPC.Configuration;
using Dalvitec.OPC.Configuration.Options;
using Dalvitec.OPC.Shell.Contracts;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Dalvitec.OPC.Appliance.HyperV
{
    internal class HyperVWorkstationRuntime : BaseHyperVRuntime
    {
        /// <summary>
        /// Omitted feature lists arrive as null and become empty lists in the base, so the runtime
        /// then reports itself as installed.
        /// </summary>
        public HyperVWorkstationRuntime(
            IOptionsMonitor<ApplianceOptions> applianceOptions,
            IPowerShell powerShell, 
            ApplianceRuntimeConfiguration applianceConfiguration,
            List<string> enabledFeatures = null, 
            List<string> disabledFeatures = null
        ) : base(applianceOptions, powerShell, applianceConfiguration, enabledFeatures, disabledFeatures)
        {
            
        }

        /// <summary>
        /// Reports HYPERV, the same value as the server runtime.
        /// </summary>
        public override ApplianceRuntimeType RuntimeType => ApplianceRuntimeType.HYPERV;
        
        /// <summary>
        /// For example, a disabled list of ["Microsoft-Hyper-V"] gives Count 1, so this is false
        /// and Install runs the enable command.
        /// </summary>
        public override bool IsInstalled => disabledFeatures.Count == 0;

        public override RuntimeInstallResult Install(CancellationTokenSource cts, IApplianceRuntime.RuntimeInstallProgressHandler progressHandler)
        {
            // Returns COMPLETE without touching the system when nothing is reported disabled.
            if (IsInstalled) {
                return RuntimeInstallResult.COMPLETE;
            }

            // Client SKUs use the optional-feature command; -NoRestart leaves the reboot to the
            // caller via REBOOT_REQUIRED.
            PowerShell.Execute("Enable-WindowsOptionalFeature -Online -FeatureName Microsoft-Hyper-V -All -NoRestart");

            // The feature lists are not refreshed after enabling, so IsInstalled stays false on
            // this instance until a new runtime is built with fresh lists.
            return RuntimeInstallResult.REBOOT_REQUIRED;
        }
    }
}
