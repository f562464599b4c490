/*
 * Hyper-V runtime for Windows Server. It builds on BaseHyperVRuntime, which supplies machine
 * lookup, import and networking, and adds only the installed check and the install command.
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
    internal class HyperVServerRuntime : BaseHyperVRuntime
    {
        /// <summary>
        /// Both feature lists default to null, and the base replaces null with an empty list, so a
        /// runtime built without a disabled list reports itself as installed.
        /// </summary>
        public HyperVServerRuntime(
            IOptionsMonitor<ApplianceOptions> applianceOptions,
            IPowerShell powerShell, 
            ApplianceRuntimeConfiguration applianceConfiguration,
            List<string> enabledFeatures = null, 
            List<string> disabledFeatures = null
        ) : base(applianceOptions, powerShell, applianceConfiguration, enabledFeatures, disabledFeatures)
        {
            
        }

        /// <summary>
        /// Same value as the workstation runtime, so RuntimeType alone does not tell the two apart.
        /// </summary>
        public override ApplianceRuntimeType RuntimeType => ApplianceRuntimeType.HYPERV;
        /// <summary>
        /// Installed only when no required feature is reported as disabled.
        /// </summary>
        public override bool IsInstalled => disabledFeatures.Count == 0;
        public override RuntimeInstallResult Install(CancellationTokenSource cts, IApplianceRuntime.RuntimeInstallProgressHandler progressHandler)
        {
            // Already installed returns COMPLETE without running any command.
            if (IsInstalled) {
                return RuntimeInstallResult.COMPLETE;
            }

            // Server SKUs use Install-WindowsFeature; a reboot is always reported after
            // installing.
            PowerShell.Execute("Install-WindowsFeature -Name Hyper-V -IncludeManagementTools");

            // Install does not change disabledFeatures, so IsInstalled stays false on this
            // instance after the command runs, and a second call runs it again.
            return RuntimeInstallResult.REBOOT_REQUIRED;
        }
    }
}
