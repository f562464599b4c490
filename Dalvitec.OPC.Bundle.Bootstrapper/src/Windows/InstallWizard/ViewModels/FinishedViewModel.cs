/*
 * Completion page: its forward button reads Next after an install and Finish otherwise, and
 * Forward after an install starts an executable at a fixed path.
 */
using Dalvitec.OPC.Bundle.Bootstrapper.Models;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using WixToolset.Mba.Core;

namespace Dalvitec.OPC.Bundle.Bootstrapper.Windows.InstallWizard.ViewModels;

public class FinishedViewModel : BaseViewModel
{
  #region CTOR

  public FinishedViewModel(Bootstrapper bootstrapper, Dispatcher bootstrapperDispatcher, InstallDetectionResult installDetectionResult)
		: base(bootstrapper, bootstrapperDispatcher, installDetectionResult)
  {
  }

  #endregion

  #region PROPERTIES

	public override bool CanCancel => false;
  public override bool CanGoBackward => false;
	/// <summary>
	/// Example: Install gives the base text "Next &gt;"; Uninstall or Unknown gives "Finish".
	/// </summary>
	public override string ForwardButtonText => (InstallDetectionResult.LaunchAction == LaunchAction.Install ? base.ForwardButtonText : "Finish");

  #endregion

  #region FUNCTIONS

	public override void Forward()
	{
		// For any other launch action, Forward does nothing here.
		if (InstallDetectionResult.LaunchAction == LaunchAction.Install)
		{
			Process.Start(@"C:\Program Files\Dalvitec\Systray\Dalvitec.exe");
		}
	}

  #endregion
}
