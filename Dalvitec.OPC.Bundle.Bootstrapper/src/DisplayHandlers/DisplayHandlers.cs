using System;
using System.Windows.Threading;
using Dalvitec.OPC.Bundle.Bootstrapper.Models;
using Dalvitec.OPC.Bundle.Bootstrapper.VMDetection.Contracts;
using Dalvitec.OPC.Bundle.Bootstrapper.Windows.InstallWizard;
using Dalvitec.OPC.Bundle.Bootstrapper.Windows.InstallWizard.Pages;
using Dalvitec.OPC.Bundle.Bootstrapper.Windows.NoneWindow;
using Serilog;
using WixToolset.Mba.Core;

namespace Dalvitec.OPC.Bundle.Bootstrapper.DisplayHandlers;

/// <summary>
/// No display: the hidden NoneWindow checks, plans and applies.
/// </summary>
public class NoneDisplayHandler
{
    private readonly NoneWindow window;

    public NoneDisplayHandler(NoneWindow window) => this.window = window;

    public void Handle(LaunchAction action) => window.Handle(action, Display.None);
}

/// <summary>
/// Embedded in another bundle: as with no display, with errors and progress sent to the parent.
/// </summary>
public class EmbeddedDisplayHandler
{
    private readonly NoneWindow window;

    public EmbeddedDisplayHandler(NoneWindow window) => this.window = window;

    public void Handle(LaunchAction action) => window.Handle(action, Display.Embedded);
}

/// <summary>
/// Full display: detects, then shows the install wizard at its progress page (which plans and
/// applies), or at its failed page when the install is refused: beside Dalvitec v5, as a
/// downgrade, or in a virtual machine.
/// </summary>
public class FullDisplayHandler
{
    private const string BurnBundleVersionVariable = "WixBundleVersion";

    private readonly Bootstrapper bootstrapper;
    private readonly Dispatcher dispatcher;
    private readonly InstallDetectionResult installDetectionResult;
    private readonly IVMDetector vmDetector;
    private readonly Func<InstallWizardWindow> createWindow;
    private int exitCode;

    public FullDisplayHandler(Bootstrapper bootstrapper, Dispatcher dispatcher, InstallDetectionResult installDetectionResult,
        IVMDetector vmDetector, Func<InstallWizardWindow> createWindow)
    {
        this.bootstrapper = bootstrapper;
        this.dispatcher = dispatcher;
        this.installDetectionResult = installDetectionResult;
        this.vmDetector = vmDetector;
        this.createWindow = createWindow;
    }

    public void Handle(LaunchAction action)
    {
        installDetectionResult.LaunchAction = action;

        bootstrapper.DetectBegin += (_, e) => installDetectionResult.InstallationState =
            e.RegistrationType == RegistrationType.Full ? InstallationState.Instealled : InstallationState.Absent;
        bootstrapper.DetectRelatedBundle += OnDetectRelatedBundle;
        bootstrapper.DetectComplete += (_, _) => dispatcher.Invoke(ShowWizard);
        bootstrapper.ExecuteComplete += (_, e) => exitCode = e.Status;

        bootstrapper.Engine.Detect();
        Dispatcher.Run();
        bootstrapper.Engine.Quit(exitCode);
    }

    private void OnDetectRelatedBundle(object? sender, DetectRelatedBundleEventArgs e)
    {
        if (e.RelationType == RelationType.Upgrade)
        {
            // An upgrade from 1.x imports the legacy configuration, as the silent install does.
            bootstrapper.Engine.SetVariableNumeric("ImportLegacyConfiguration", Version.Parse(e.Version).Major == 1 ? 1 : 0);
        }

        if (e.RelationType == RelationType.Upgrade && installDetectionResult.UpgradeState == UpgradeState.Nether)
        {
            var comparison = bootstrapper.Engine.CompareVersions(bootstrapper.Engine.GetVariableVersion(BurnBundleVersionVariable), e.Version);
            installDetectionResult.UpgradeState = comparison < 0 ? UpgradeState.Downgrading : UpgradeState.Upgrading;
        }
    }

    private void ShowWizard()
    {
        var window = createWindow();
        window.StartPage = IsRefused() ? typeof(FailedPage) : typeof(ProgressPage);
        window.CancellationPage = typeof(CancelledPage);
        window.FailurePage = typeof(FailedPage);
        // Closing the wizard ends the dispatcher, so that Handle tells the engine to quit.
        window.Closed += (_, _) => dispatcher.InvokeShutdown();
        window.Show();
    }

    private bool IsRefused()
    {
        var refused = false;
        if (NoneWindow.IsDalvitecv5Installed())
        {
            Log.Information("Dalvitec v5 is installed. Dalvitec On-Premise cannot be installed alongside Dalvitec v5.");
            refused = true;
        }
        else if (installDetectionResult.InstallationState == InstallationState.Absent && installDetectionResult.UpgradeState == UpgradeState.Downgrading)
        {
            Log.Information("Installation would result in a downgrade, refusing.");
            refused = true;
        }
        else
        {
            var vmDetectionResult = vmDetector.Detect();
            Log.Information("Hardware report:\n{0}", vmDetectionResult.GenerateReport());
            if (vmDetectionResult.IsVM)
            {
                Log.Information("This computer is a VM ({0}). Dalvitec On-Premise does not supported VM nesting.", vmDetectionResult.HypervisorName);
                refused = true;
            }
        }

        exitCode = refused ? 1 : exitCode;
        return refused;
    }
}
