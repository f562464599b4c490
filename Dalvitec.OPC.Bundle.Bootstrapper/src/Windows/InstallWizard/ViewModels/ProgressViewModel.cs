/*
 * Runs the engine's plan and apply phases while showing their progress. Activation subscribes to
 * the engine events and requests a plan for install or uninstall. A successful plan starts apply
 * with the window handle. MSI messages and progress reports update the status text and percentage
 * on the dispatcher. Cancel only sets a flag, which the engine callbacks hand back to the engine.
 * The execute-complete status selects the finished, cancelled or failed page, and deactivation
 * detaches every handler.
 */
using Dalvitec.OPC.Bundle.Bootstrapper.Models;
using Serilog;
using System;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Threading;
using WixToolset.Mba.Core;

namespace Dalvitec.OPC.Bundle.Bootstrapper.Windows.InstallWizard.ViewModels;

public class ProgressViewModel : BaseViewModel
{
  #region Private Variables

  private string installStatus;
  private float installProgress;
  private bool isReverting;
  /// <summary>
  /// Set by Cancel on the UI side and read inside engine callbacks; it is never cleared.
  /// </summary>
  private bool cancellationRequested;

  #endregion

  #region CTOR

  public ProgressViewModel(Bootstrapper bootstrapper, Dispatcher bootstrapperDispatcher, InstallDetectionResult installDetectionResult)
      : base(bootstrapper, bootstrapperDispatcher, installDetectionResult)
  {
  }

  #endregion

  #region PROPERTIES

	public override bool CanGoBackward => false;
	public override bool CanGoForward => false;

	public override Visibility WizardBackgroundVisibility => Visibility.Collapsed;

  /// <summary>
  /// Both properties are read-only; the handlers update the fields with SetProperty, which passes
  /// the property name explicitly so bindings refresh.
  /// </summary>
  public string InstallStatus => installStatus;
  public float InstallProgress => installProgress;

	public Visibility SetupInProgressVisibility => (isReverting ? Visibility.Collapsed : Visibility.Visible);
	public Visibility SetupRevertingVisibility => (isReverting ? Visibility.Visible : Visibility.Collapsed);

  #endregion

  #region FUNCTIONS

	public override void Cancel()
	{
		cancellationRequested = true;
	}

  #endregion

  #region EVENT HANDLERS

  protected override void OnActivated()
  {
    base.OnActivated();

    // Handlers are attached before Plan is requested so that the PlanComplete callback is not
    // missed.
    Bootstrapper.Error += OnError;
    Bootstrapper.PlanComplete += OnPlanComplete;
    Bootstrapper.ExecuteMsiMessage += OnExecuteMsiMessage;
    Bootstrapper.ExecuteProgress += OnExecuteProgress;
    Bootstrapper.ExecuteComplete += OnExecuteComplete;

    switch (InstallDetectionResult.LaunchAction)
    {
      case LaunchAction.Install:
      case LaunchAction.Uninstall:
        Bootstrapper.Engine.Plan(InstallDetectionResult.LaunchAction);
        break;

      // Any other launch action, such as Unknown, is logged and sent to the failed page without
      // planning.
      default:
        Log.Error("Unknown launch action: {0}", InstallDetectionResult.LaunchAction);
        Messenger.Send(new Messages.OutOfBandPageTransitionRequest(typeof(Pages.FailedPage)));
        break;
    }
  }

  /// <summary>
  /// Detaching stops a page that is no longer active from navigating and avoids duplicate handlers
  /// if it is activated again.
  /// </summary>
  protected override void OnDeactivated()
  {
    base.OnDeactivated();

    Bootstrapper.Error -= OnError;
    Bootstrapper.PlanComplete -= OnPlanComplete;
    Bootstrapper.ExecuteMsiMessage -= OnExecuteMsiMessage;
    Bootstrapper.ExecuteProgress -= OnExecuteProgress;
    Bootstrapper.ExecuteComplete -= OnExecuteComplete;
  }

  private void OnError(object sender, ErrorEventArgs e)
  {
    try
    {
      BootstrapperDispatcher.Invoke(() =>
      {
        return Messenger.Send(new Messages.OutOfBandPageTransitionRequest(typeof(Pages.FailedPage)));
      });
    }
    catch (Exception ex)
    {
      Log.Error(ex, "Encountered failure during OnError");
      // The exception is rethrown after logging, so the engine callback still sees the failure.
      throw;
    }
  }

  private void OnPlanComplete(object sender, PlanCompleteEventArgs e)
  {
    try
    {
      // A negative status is a failing HRESULT; zero or positive counts as success and continues
      // to Apply.
      if (e.Status < 0)
      {
        BootstrapperDispatcher.Invoke(() =>
        {
          return Messenger.Send(new Messages.OutOfBandPageTransitionRequest(typeof(Pages.FailedPage)));
        });
      }
      else
      {
        Bootstrapper.Engine.Apply(WindowHandle);
      }
    }
    catch (Exception ex)
    {
      Log.Error(ex, "Encountered failure during OnPlanComplete");
      throw;
    }
  }

  private void OnExecuteMsiMessage(object sender, ExecuteMsiMessageEventArgs e)
  {
    try
    {
      // The engine learns of cancellation by receiving Cancel as the result of the next MSI
      // message.
      if (cancellationRequested && e.Result != Result.Cancel)
      {
        e.Result = Result.Cancel;
      }

      switch (e.MessageType)
      {
        case InstallMessage.ActionStart:
        {
          BootstrapperDispatcher.Invoke(() =>
          {
            // Needs at least three fields and takes the second; with fewer fields the status
            // becomes empty. TrimEnd removes every trailing colon, e.g. "Removing files:" becomes
            // "Removing files".
            var messageText = (e.Data.Count > 2 ? e.Data[1] : string.Empty);
            messageText = messageText.TrimEnd(':');
            SetProperty(ref installStatus, messageText, nameof(InstallStatus));
          });

          break;
        }
      }
    }
    catch (Exception ex)
    {
      Log.Error(ex, "Encountered failure during OnExecuteMsiMessage");
      throw;
    }
  }

  private void OnExecuteProgress(object sender, ExecuteProgressEventArgs e)
  {
    try
    {
      // The flag is returned on every progress callback, so the engine stops at its next report
      // once Cancel has been called.
      e.Cancel = cancellationRequested;

      BootstrapperDispatcher.Invoke(() =>
      {
        SetProperty(ref installProgress, e.OverallPercentage, nameof(InstallProgress));
      });
    }
    catch (Exception ex)
    {
      Log.Error(ex, "Encountered failure during OnExecuteProgress");
      throw;
    }
  }

  private void OnExecuteComplete(object sender, ExecuteCompleteEventArgs e)
  {
    try
    {
        Log.Information("Execution completed with status {0}", e.Status);

      // Success is checked first, so if Cancel came too late to stop execution, the finished page
      // is still shown; a failure with the flag set goes to the cancelled page instead of the
      // failed page.
      if (e.Status >= 0)
      {
        BootstrapperDispatcher.Invoke(() =>
        {
          return Messenger.Send(new Messages.OutOfBandPageTransitionRequest(typeof(Pages.FinishedPage)));
        });
      }
      else if (cancellationRequested)
      {
        BootstrapperDispatcher.Invoke(() =>
        {
          return Messenger.Send(new Messages.OutOfBandPageTransitionRequest(typeof(Pages.CancelledPage)));
        });
      }
      else
      {
        BootstrapperDispatcher.Invoke(() =>
        {
          return Messenger.Send(new Messages.OutOfBandPageTransitionRequest(typeof(Pages.FailedPage)));
        });

      }
    }
    catch (Exception ex)
    {
      Log.Error(ex, "Encountered failure during OnExecuteComplete");
      throw;
    }
  }

  #endregion
}
