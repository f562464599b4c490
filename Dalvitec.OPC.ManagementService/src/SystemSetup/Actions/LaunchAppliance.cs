/*
 * Starts the appliance VM, then polls in two phases: first until the VM has an external IP, then
 * until the appliance API reports ready. Once both succeed, the IP is published on
 * context.IPAddress. One stopwatch spans both phases, so READY_TIMEOUT caps their combined time
 * rather than each phase separately. On cancellation it returns without setting the IP, and on
 * timeout it throws. Revert powers the VM off if the context holds one.
 */
using System;
using System.Threading;
using Dalvitec.OPC.ManagementService.SystemSetup.Contracts;
using Microsoft.Extensions.Options;

using Dalvitec.OPC.Configuration.Options;
using Dalvitec.OPC.Appliance.Contracts;
using Serilog;
using System.Diagnostics;
using Dalvitec.OPC.RestClient;

namespace Dalvitec.OPC.ManagementService.SystemSetup.Actions
{
    public class LaunchAppliance : BaseAction
    {
        /// <summary>
        /// The value is in seconds because it is compared with Elapsed.TotalSeconds: 10 * 60 = 600.
        /// </summary>
        private const long READY_TIMEOUT = 10 * 60; // 10 minutes
        public override int Priority => 110;

        public override bool ConvergeApplies(SetupContext context)
        {
            // Runs for every converge request, whatever its configuration type.
            return true;
        }

        public override void Apply(SetupContext context, ISystemSetupRunner.ProgressChangeHandler progressChangeHandler, CancellationTokenSource cts)
        {
            progressChangeHandler("Starting VM", -1);
            IApplianceMachine vm = context.ApplianceMachine;
            // Blocks until the start task completes, so polling begins only after Start has
            // returned.
            vm.Start().Wait();

            // We need to try and keep track of how long this operation has been taking as it may have
            // taken a long time already so try and work that out so my child processes dont try
            // and wait forever. This is not 100% accurate
            var launchTimeout = new Stopwatch();
            launchTimeout.Start();

            // How the external IP is found depends on the requested NetworkMode.
            var network = context.ApplianceRuntime.GetNetwork(context.ConvergeRequest.NetworkMode);

            string ip;
            // The deadline is checked at the bottom of the loop, so at least one lookup always
            // happens, with about one second between attempts.
            do
            {
                if (cts.Token.IsCancellationRequested)
                {
                    return;
                }

                progressChangeHandler("Waiting for Dalvitec to be ready. Checking for IP address. "
                    + Math.Floor(launchTimeout.Elapsed.TotalSeconds) + " seconds passed.", -1);
                ip = network.GetMachineExternalIP(vm);
                Thread.Sleep(1000);

                if (ip != null)
                {
                    break;
                }
            } while (launchTimeout.Elapsed.TotalSeconds < READY_TIMEOUT);

            // This check catches a cancellation requested during the last sleep, after the in-loop
            // check had already passed.
            if (cts.Token.IsCancellationRequested)
            {
                return;
            }

            // A null ip here means the loop ended on the deadline rather than on a break.
            if (ip == null)
            {
                throw new Exception("Failed to find IP address of VM launch before timeout exceeded");
            }

            var client = new Client(ip, context.ConvergeRequest.ApplianceAPISecret);

            bool ready = false;
            do
            {
                if (cts.Token.IsCancellationRequested)
                {
                    return;
                }

                progressChangeHandler($"Waiting for Dalvitec to be ready. IP found: {ip}. Checking for OPC ready. " + Math.Floor(launchTimeout.Elapsed.TotalSeconds) + " seconds passed.", -1);

                try
                {
                    // Any exception, such as the API not yet answering, leaves ready false and the
                    // loop retries.
                    ready = client.GetReadyStatus();
                }
                catch(Exception)
                {
                    // Exception being thrown if offline
                }

                Thread.Sleep(1000);
                if (ready)
                {
                    break;
                }
            } while (launchTimeout.Elapsed.TotalSeconds < READY_TIMEOUT);

            if (cts.Token.IsCancellationRequested)
            {
                return;
            }

            if (!ready)
            {
                throw new Exception("OPC not ready before timeout");
            }

            // Only set it once the machine is ready
            context.IPAddress = ip;
        }

        /// <summary>
        /// Guards against a null machine, since the context may not hold one when Revert runs.
        /// </summary>
        public override void Revert(SetupContext context, ISystemSetupRunner.ProgressChangeHandler progressChangeHandler, CancellationTokenSource cts)
        {
            progressChangeHandler("Powering off VM", -1);
            IApplianceMachine vm = context.ApplianceMachine;
            if (vm != null)
            {
                vm.PowerOff().Wait();
            }
        }
    }
}
