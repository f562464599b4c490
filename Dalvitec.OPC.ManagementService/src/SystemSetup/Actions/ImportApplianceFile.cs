/*
 * During a full install, imports the appliance into the hypervisor from the runtime's
 * decompression path into its import path. The resulting VM becomes the context's
 * ApplianceMachine, which the network and user data steps then use. Revert deletes that machine.
 */
using System.Threading;
using Dalvitec.OPC.ManagementService.SystemSetup.Contracts;

namespace Dalvitec.OPC.ManagementService.SystemSetup.Actions;

public class ImportApplianceFile : BaseAction
{
    public override int Priority
    {
        get { return 60; }
    }

    public override bool ConvergeApplies(SetupContext context)
    {
        return context.ConvergeRequest.ConfigurationType == ConfigurationType.FULL_INSTALL;
    }

    public override void Apply(SetupContext context, ISystemSetupRunner.ProgressChangeHandler progressChangeHandler, CancellationTokenSource cts)
    {
        progressChangeHandler("Importing VM in to hypervisor");

        var applianceRuntime = context.ApplianceRuntime;
        var vm = applianceRuntime.Import(context.ConvergeRequest.ApplianceName, applianceRuntime.ApplianceDecompressionPath, applianceRuntime.ApplianceImportPath);
        context.ApplianceMachine = vm;
        // The import path is saved on the request together with the machine.
        context.ConvergeRequest.ApplianceImportPath = applianceRuntime.ApplianceImportPath;
    }

    public override void Revert(SetupContext context, ISystemSetupRunner.ProgressChangeHandler progressChangeHandler, CancellationTokenSource cts)
    {
        progressChangeHandler("Removing VM from hypervisor");

        // When no machine was imported, nothing is removed.
        context.ApplianceMachine?.Delete(true);
    }
}
