/*
 * Runs an install action without showing a wizard. Handle stops with exit code 1 if
 * IsDalvitecv5Installed finds an install; otherwise it starts engine detection and pumps the
 * dispatcher while engine events drive the rest. Detection callbacks record installation and
 * upgrade state. Detection completion vetoes downgrades and virtual machines before planning, plan
 * completion applies, and execution completion quits with the engine's status. In embedded mode,
 * errors and progress are forwarded to the parent process instead of only being logged.
 */
using Dalvitec.OPC.Bundle.Bootstrapper.VMDetection.Contracts;
using Microsoft.Win32;
using Serilog;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using WixToolset.Mba.Core;
using Version = System.Version;

namespace Dalvitec.OPC.Bundle.Bootstrapper.Windows.NoneWindow
{
    public partial class NoneWindow : Window
    {
        private const string BurnBundleVersionVariable = "WixBundleVersion";
        private readonly IVMDetector vmDetector;
        /// <summary>
        /// Set by Handle and read later by the event handlers, so both must be assigned before
        /// Detect starts raising events.
        /// </summary>
        private LaunchAction action;
        private Display display;

        public NoneWindow(Bootstrapper bootstrapper, Models.InstallDetectionResult installDetectionResult, IVMDetector vmDetector)
        {
            this.Bootstrapper = bootstrapper;
            this.vmDetector = vmDetector;
            this.InstallDetectionResult = installDetectionResult;
            // The handle is created before the window is ever shown, so Apply can be given a valid
            // window handle.
            this.WindowHandle = new WindowInteropHelper(this).EnsureHandle();

            this.InitializeComponent();

            // Subscribing in the constructor puts every handler in place before Handle calls
            // Detect.
            this.Bootstrapper.Error += OnError;
            this.Bootstrapper.DetectBegin += OnDetectBegin;
            this.Bootstrapper.DetectRelatedBundle += OnDetectRelatedBundle;
            this.Bootstrapper.DetectComplete += OnDetectComplete;
            this.Bootstrapper.PlanComplete += OnPlanComplete;
            this.Bootstrapper.ExecuteProgress += OnExecuteProgress;
            this.Bootstrapper.ExecuteComplete += OnExecuteComplete;
        }

        public nint WindowHandle { get; }
        protected Models.InstallDetectionResult InstallDetectionResult { get; }
        protected Bootstrapper Bootstrapper { get; private set; }
        
        public string BundleVersion
        {
            get { return this.Bootstrapper.Engine.GetVariableVersion(BurnBundleVersionVariable); }
        }

        public void Handle(LaunchAction action, Display display)
        {
            Log.Information("Handling launch action {0}", action.ToString());

            this.action = action;
            this.display = display;

            if (IsDalvitecv5Installed())
            {
                Log.Information("Dalvitec v5 is installed. Dalvitec On-Premise cannot be installed alongside Dalvitec v5.");
                // Exit code 1 is returned without running any detection.
                this.Bootstrapper.Engine.Quit(1);
                return;
            }

            Log.Information("Planning action");
            this.Bootstrapper.Engine.Detect();
            // Dispatcher.Run blocks here, pumping messages while the engine raises the detect,
            // plan and apply events handled below.
            Dispatcher.Run();
        }

        protected virtual void OnError(object sender, ErrorEventArgs e)
        {
            try
            {
                // Embedded mode passes the error to the parent bundle through the engine;
                // otherwise it is only logged.
                if (this.display == Display.Embedded)
                {
                    this.Bootstrapper.Engine.SendEmbeddedError(e.ErrorCode, e.ErrorMessage, e.UIHint);
                }
                else
                {
                    Log.Error(e.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Encountered failure during OnError");
                throw;
            }
        }

        private void OnDetectBegin(object sender, DetectBeginEventArgs e)
        {
            try
            {
                // A Full registration means this bundle is registered as installed; any other
                // registration type counts as Absent.
                this.InstallDetectionResult.InstallationState = e.RegistrationType == RegistrationType.Full ?
                    Models.InstallationState.Instealled :
                    Models.InstallationState.Absent;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Encountered failure during OnDetectBegin");
                throw;
            }
        }

        private void OnDetectRelatedBundle(object sender, DetectRelatedBundleEventArgs e)
        {
            try
            {
                Log.Information("Detected related bundle product code: {0}, bundle tag: {1}", e.ProductCode, e.BundleTag);
                Log.Information("Relation type: {0}", e.RelationType);

                if (e.RelationType == RelationType.Upgrade)
                {
                    Log.Information("Current bundle version: {0}", this.BundleVersion);
                    Log.Information("Related bundle version: {0}", e.Version);

                    // Only the related bundle's major version decides this variable: 1.x.y sets
                    // ImportLegacyConfiguration to 1, and any other major sets 0. Version.Parse
                    // throws on an unparsable string, which the catch logs and rethrows.
                    var isImportingLegacyPortal = Version.Parse(e.Version).Major == 1;
                    this.Bootstrapper.Engine.SetVariableNumeric("ImportLegacyConfiguration", isImportingLegacyPortal ? 1 : 0);

                    // CompareVersions compares this bundle with the related one. For 2.1.0 against
                    // 2.0.0 it gives 1 and marks Upgrading; equal versions also mark Upgrading,
                    // and a lower version marks Downgrading. Each branch requires UpgradeState to
                    // still be Nether, so the first related upgrade bundle wins, and later ones or
                    // any other comparison value change nothing.
                    int comparison = this.Bootstrapper.Engine.CompareVersions(BundleVersion, e.Version);
                    if (0 == comparison && Models.UpgradeState.Nether == this.InstallDetectionResult.UpgradeState)
                    {
                        Log.Information("Bundle is replacing");
                        this.InstallDetectionResult.UpgradeState = Models.UpgradeState.Upgrading;
                    }
                    else if (1 == comparison && Models.UpgradeState.Nether == this.InstallDetectionResult.UpgradeState)
                    {
                        Log.Information("Bundle is upgrading");
                        this.InstallDetectionResult.UpgradeState = Models.UpgradeState.Upgrading;
                    }
                    else if (-1 == comparison && Models.UpgradeState.Nether == this.InstallDetectionResult.UpgradeState)
                    {
                        Log.Information("Bundle is downgrading");
                        this.InstallDetectionResult.UpgradeState = Models.UpgradeState.Downgrading;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Encountered failure during OnDetectRelatedBundle");
                throw;
            }
        }

        private void OnDetectComplete(object sender, DetectCompleteEventArgs e)
        {
            try
            {
                // Stops before planning when this bundle is not installed but a newer related
                // bundle was seen.
                if (this.InstallDetectionResult.InstallationState == Models.InstallationState.Absent
                && this.InstallDetectionResult.UpgradeState == Models.UpgradeState.Downgrading)
                {
                    Log.Information("Current bundle is absent, newer bundles present. Installation would result in a downgrade, refusing.");
                    this.Bootstrapper.Engine.Quit(1);
                    return;
                }

                // The hardware report is logged before the VM decision, and any detected
                // hypervisor ends the run with exit code 1.
                var vmDetectionResult = this.vmDetector.Detect();
                Log.Information("Hardware report:\n{0}", vmDetectionResult.GenerateReport());
                if (vmDetectionResult.IsVM) 
                {
                    Log.Information("This computer is a VM ({0}). Dalvitec On-Premise does not supported VM nesting.", vmDetectionResult.HypervisorName);
                    this.Bootstrapper.Engine.Quit(1);
                    return;
                }
               
                this.Bootstrapper.Engine.Plan(this.action);
            }
            catch (Exception ex)
            {
                // Unlike the other detect handlers, a failure here quits with code 1 instead of
                // rethrowing.
                Log.Error(ex, "Encountered failure during OnDetectComplete");
                this.Bootstrapper.Engine.Quit(1);
            }
        }

        private void OnPlanComplete(object sender, PlanCompleteEventArgs e)
        {
            try
            {
                Log.Information("Plan complete with status code {0}.", e.Status);
                // A non-negative status counts as success and applies the plan; a negative status
                // is passed straight to Quit as the exit code.
                if (e.Status >= 0)
                {
                    Log.Information("Apply launch action.");
                    this.Bootstrapper.Engine.Apply(this.WindowHandle);
                }
                else
                {
                    this.Bootstrapper.Engine.Quit(e.Status);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Encountered failure during OnPlanComplete");
                this.Bootstrapper.Engine.Quit(1);
            }
        }

        private void OnExecuteComplete(object sender, ExecuteCompleteEventArgs e)
        {
            try
            {
                Log.Information("Execution complete with status code {0}. Exiting.", e.Status);
                // The execution status becomes the process exit code.
                this.Bootstrapper.Engine.Quit(e.Status);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Encountered failure during OnExecuteComplete");
                this.Bootstrapper.Engine.Quit(1);
            }
        }

        private void OnExecuteProgress(object sender, ExecuteProgressEventArgs e)
        {
            try
            {
                // Progress is forwarded only in embedded mode and is otherwise ignored.
                if (this.display == Display.Embedded)
                {
                    this.Bootstrapper.Engine.SendEmbeddedProgress(e.ProgressPercentage, e.OverallPercentage);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Encountered failure during OnExecuteProgress");
                throw;
            }
        }

        internal static bool IsDalvitecv5Installed()
        {            
            // Returns true only when the HKLM key exists and has a value named Install Path. A
            // missing key yields false, and the key handle is disposed on return.
            using var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Dalvitec\\Dalvitec");

            return key != null && key.GetValueNames().Contains("Install Path");
        }
    }
}
