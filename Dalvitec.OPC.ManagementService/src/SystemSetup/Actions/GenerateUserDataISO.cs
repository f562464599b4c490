/*
 * Builds a cloud-init user data ISO from the converge request and mounts it on the appliance VM.
 * The appliance's external IP on the selected network is passed as the access host. The ISO path
 * is stored on the request so that Revert can unmount and delete the same file. Priority 100 is
 * the highest value among these actions, and the action applies to every request.
 */
using System;
using System.IO;
using System.Threading;
using Dalvitec.OPC.Configuration;
using Dalvitec.OPC.Configuration.Options;
using Dalvitec.OPC.ManagementService.SystemSetup.CloudConfig;
using Dalvitec.OPC.ManagementService.SystemSetup.Contracts;
using Microsoft.Extensions.Options;
using Serilog;

namespace Dalvitec.OPC.ManagementService.SystemSetup.Actions;

public class GenerateUserDataISO : BaseAction
{
    private readonly IOptionsMonitor<ApplicationOptions> applicationOptions;

    public GenerateUserDataISO(IOptionsMonitor<ApplicationOptions> applicationOptions)
    {
        this.applicationOptions = applicationOptions;
    }

    /// <summary>
    ///     Gets the priority in which the action executes.
    /// </summary>
    public override int Priority
    {
        get { return 100; }
    }

    public override bool ConvergeApplies(SetupContext context)
    {
        return true;
    }

    public override void Apply(SetupContext context, ISystemSetupRunner.ProgressChangeHandler progressChangeHandler, CancellationTokenSource cts)
    {
        try
        {
            progressChangeHandler("Setting VM user data");
            // A new GUID on each run gives a unique file, for example userdata plus the GUID plus
            // .iso, so it never overwrites an ISO that is still mounted.
            string isoPath = Path.Combine(applicationOptions.CurrentValue.CommonAppDataStoragePath, "userdata" + Guid.NewGuid() + ".iso");
            // This is recorded before the ISO exists, so Revert uses this same path.
            context.ConvergeRequest.UserDataPath = isoPath;

            // Get network external ip address
            var network = context.ApplianceRuntime.GetNetwork(context.ConvergeRequest.NetworkMode);
            // A missing IP becomes an empty string. UserDataGenerator then leaves out the init
            // options file.
            var networkExternalIp = network.GetMachineExternalIP(context.ApplianceMachine!) ?? String.Empty;

            UserDataGenerator.Generate(isoPath, context.ConvergeRequest.ApplianceAPISecret, networkExternalIp, context.ConvergeRequest.SecureAccessHost,
                context.ConvergeRequest.IPv4AllocationStrategy, context.ConvergeRequest.IPv4Address, context.ConvergeRequest.IPv4Subnet,
                context.ConvergeRequest.IPv4Gateway, context.ConvergeRequest.IPv4DNS1, context.ConvergeRequest.IPv4DNS2);

            context.ApplianceMachine?.MountUserData(isoPath);
        }
        catch (Exception e)
        {
            Log.Error(e, "Failed to generate new ISO file");
            // The rethrow makes the setup thread roll back, and the rollback calls Revert on this
            // action.
            throw;
        }
    }

    public override void Revert(SetupContext context, ISystemSetupRunner.ProgressChangeHandler progressChangeHandler, CancellationTokenSource cts)
    {
        progressChangeHandler("Cleaning VM user data");
        // The ISO is unmounted before it is deleted, and only if a machine is present.
        context.ApplianceMachine?.UnmountUserData(context.ConvergeRequest.UserDataPath!);

        File.Delete(context.ConvergeRequest.UserDataPath!);
    }
}
