/*
 * Base for every wizard page view model. It holds the bootstrapper, its dispatcher and the install
 * detection result, and declares virtual defaults for the navigation buttons, which derived pages
 * override. The default Cancel sends an out-of-band request straight to the cancelled page. The
 * launch-action visibilities are computed from the detection result and are re-announced each time
 * the view model is activated.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Dalvitec.OPC.Bundle.Bootstrapper.Models;
using Dalvitec.OPC.Bundle.Bootstrapper.Windows.InstallWizard.Messages;
using Dalvitec.OPC.Bundle.Bootstrapper.Windows.InstallWizard.Pages;
using System;
using System.Windows;
using System.Windows.Threading;
using WixToolset.Mba.Core;

namespace Dalvitec.OPC.Bundle.Bootstrapper.Windows.InstallWizard.ViewModels;

public abstract class BaseViewModel : ObservableRecipient
{
  /// <summary>
  /// Burn variable read as the bundle's version.
  /// </summary>
  private const string BurnBundleVersionVariable = @"WixBundleVersion";

	#region CTOR

	public BaseViewModel(Bootstrapper bootstrapper, Dispatcher bootstrapperDispatcher, InstallDetectionResult installDetectionResult)
	{
		Bootstrapper = bootstrapper;
		BootstrapperDispatcher = bootstrapperDispatcher;
    InstallDetectionResult = installDetectionResult;
	}

	#endregion

	#region PROPERTIES

  protected InstallDetectionResult InstallDetectionResult { get; }
  protected Bootstrapper Bootstrapper { get; }
  protected System.Windows.Threading.Dispatcher BootstrapperDispatcher { get; }

  /// <summary>
  /// Queried from the engine each time the binding reads it; no value is cached.
  /// </summary>
  public string BundleVersion => Bootstrapper.Engine.GetVariableVersion(BurnBundleVersionVariable);

  /// <summary>
  /// Set from outside; the progress page passes it to Engine.Apply as the parent window.
  /// </summary>
  public IntPtr WindowHandle { get; set; }

  public virtual Visibility WizardBackgroundVisibility => Visibility.Visible;

  public virtual bool CanCancel => true;
	public virtual string CancelButtonText => "Cancel";
	public virtual Visibility CancelButtonVisibility => Visibility.Visible;
	
	public virtual bool CanGoForward => true;
	public virtual bool CanGoBackward => true;
	
	public virtual string BackButtonText => "< Back";
	public virtual string ForwardButtonText => "Next >";

  /// <summary>
  /// Null means this page declares no neighbouring page in that direction.
  /// </summary>
  public virtual Type PreviousPage => null;
  public virtual Type NextPage => null;

  public virtual Visibility UACShieldVisibility => Visibility.Collapsed;

  #endregion PROPERTIES

  #region FUNCTIONS

	public virtual void Forward() { }
	/// <summary>
	/// Pages that must not leave immediately override this; ProgressViewModel only sets a flag and
	/// lets the engine finish first.
	/// </summary>
	public virtual void Cancel()
	{
		Messenger.Send(new OutOfBandPageTransitionRequest(typeof(CancelledPage)));
	}

  /// <summary>
  /// The launch-action properties have no backing fields, so nothing raises change notifications
  /// for them unless this is called.
  /// </summary>
  protected void UpdateLaunchActionBindings()
  {
    OnPropertyChanged(nameof(IsInstallLaunchAction));
    OnPropertyChanged(nameof(IsUninstallLaunchAction));
  }

  #endregion FUNCTIONS

  #region OBSERVABLE PROPERTIES

  /// <summary>
  /// Example: with LaunchAction.Install this yields Visible while IsUninstallLaunchAction yields
  /// Collapsed.
  /// </summary>
  public Visibility IsInstallLaunchAction => (InstallDetectionResult.LaunchAction != LaunchAction.Install ? Visibility.Collapsed : Visibility.Visible);
  public Visibility IsUninstallLaunchAction => (InstallDetectionResult.LaunchAction != LaunchAction.Uninstall ? Visibility.Collapsed : Visibility.Visible);
  public Visibility IsUnknownLaunchAction => (InstallDetectionResult.LaunchAction != LaunchAction.Unknown ? Visibility.Collapsed : Visibility.Visible);

  #endregion OBSERVABLE PROPERTIES

  #region EVENT HANDLERS

  /// <summary>
  /// The base call is kept so ObservableRecipient's activation, including its messenger
  /// registration, still runs.
  /// </summary>
  protected override void OnActivated()
  {
    base.OnActivated();

    UpdateLaunchActionBindings();
  }

  #endregion EVENT HANDLERS
}
