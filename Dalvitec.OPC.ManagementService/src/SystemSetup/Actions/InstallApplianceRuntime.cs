/*
 * Installs the appliance runtime on full installs when it is not yet installed, and passes the
 * installer's messages and progress straight to the setup handler. If the install returns
 * REBOOT_REQUIRED, the context saves its state and flags a reboot.
 */
using Dalvitec.OPC.ManagementService.SystemSetup.Contracts;
using Microsoft.Extensions.Options;

using Dalvitec.OPC.Configuration.Options;
using Dalvitec.OPC.Configuration;
using Dalvitec.OPC.Appliance.Contracts;
using System.Threading;
using Dalvitec.OPC.Appliance;

namespace Dalvitec.OPC.ManagementService.SystemSetup.Actions
{
    public class InstallApplianceRuntime : BaseAction
    {
        /// <summary>
        /// This is the lowest Priority value among these actions.
        /// </summary>
        public override int Priority => 10;

        public override bool ConvergeApplies(SetupContext context)
        {
            return context.ConvergeRequest.ConfigurationType == ConfigurationType.FULL_INSTALL
                && !context.ApplianceRuntime.IsInstalled;
        }

        public override void Apply(SetupContext context, ISystemSetupRunner.ProgressChangeHandler progressChangeHandler, CancellationTokenSource cts)
        {
            var runtimeName = context.ApplianceRuntime.RuntimeType.ToString();
            progressChangeHandler($"Installing {runtimeName}", -1);

            // Passing cts lets the runtime install see a cancellation request.
            RuntimeInstallResult result = context.ApplianceRuntime.Install(cts, (message, progress) =>
            {
                progressChangeHandler(message, progress);
            });

            if (result == RuntimeInstallResult.REBOOT_REQUIRED)
            {
                context.SaveStateAndFlagForReboot();
            }
        }
    }
}
