/*
 * On reconfigure-only runs, finds the appliance by its configured name, stores it on
 * context.ApplianceMachine and waits for it to shut down. Revert starts the stored machine again.
 * Keeping the machine on the context also lets LaunchAppliance start it and power it off later
 * without looking it up again.
 */
using System;
using System.Threading;
using Dalvitec.OPC.ManagementService.SystemSetup.Contracts;
using Microsoft.Extensions.Options;

using Dalvitec.OPC.Configuration.Options;
using Dalvitec.OPC.Appliance.Contracts;
using Serilog;
using Dalvitec.OPC.Appliance;

namespace Dalvitec.OPC.ManagementService.SystemSetup.Actions
{
    public class ShutdownAppliance : BaseAction
    {
        /// <summary>
        /// An options monitor, so Apply reads the name current at run time instead of the one
        /// present at construction.
        /// </summary>
        private readonly IOptionsMonitor<ApplianceOptions> applianceOptions;

        public ShutdownAppliance(IOptionsMonitor<ApplianceOptions> applianceOptions)
        {
            this.applianceOptions = applianceOptions;
        }

        public override int Priority => 70;

        public override bool ConvergeApplies(SetupContext context)
        {
            return context.ConvergeRequest.ConfigurationType == ConfigurationType.RECONFIGURE_ONLY;
        }

        public override void Apply(SetupContext context, ISystemSetupRunner.ProgressChangeHandler progressChangeHandler, CancellationTokenSource cts)
        {
            progressChangeHandler("Shutting down appliance", -1);
            var name = this.applianceOptions.CurrentValue.Name;
            var machine = context.ApplianceRuntime.Find(this.applianceOptions.CurrentValue.Name);

            // A null result means no machine with that name exists, which the action treats as
            // fatal.
            if (machine == null)
            {
                throw new Exception($"Appliance with name {name} not found");
            }

            // The machine is stored before Shutdown is called, so it is already on the context for
            // Revert even if Shutdown throws.
            context.ApplianceMachine = machine;
            context.ApplianceMachine.Shutdown().Wait();
        }

        public override void Revert(SetupContext context, ISystemSetupRunner.ProgressChangeHandler progressChangeHandler, CancellationTokenSource cts)
        {
            progressChangeHandler("Re-starting VM", -1);
            IApplianceMachine vm = context.ApplianceMachine;
            if (vm != null)
            {
                vm.Start().Wait();
            }
        }
    }
}
