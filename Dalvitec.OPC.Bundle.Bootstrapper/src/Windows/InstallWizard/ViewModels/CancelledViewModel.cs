/*
 * Terminal page after cancellation: cancelling and going back are disabled, and the forward button
 * reads Finish.
 */
using System.Windows;
using System.Windows.Threading;
using Dalvitec.OPC.Bundle.Bootstrapper.Models;
using Serilog;

namespace Dalvitec.OPC.Bundle.Bootstrapper.Windows.InstallWizard.ViewModels;

public class CancelledViewModel : BaseViewModel
{
  #region CTOR

  public CancelledViewModel(Bootstrapper bootstrapper, Dispatcher bootstrapperDispatcher, InstallDetectionResult installDetectionResult)
		: base(bootstrapper, bootstrapperDispatcher, installDetectionResult)
  {
  
  }
  #endregion

  #region PROPERTIES

	public override bool CanCancel => false;
  public override bool CanGoBackward => false;
	public override string ForwardButtonText => "Finish";

  #endregion
}
