/*
 * Failure end page: navigation is limited to Finish, and activation creates the zipped log archive
 * from the failed-page base class.
 */
using Dalvitec.OPC.Bundle.Bootstrapper.Models;
using System.IO.Compression;
using System.Windows;
using System.Windows.Threading;

namespace Dalvitec.OPC.Bundle.Bootstrapper.Windows.InstallWizard.ViewModels;

public class FailedViewModel : BaseFailedViewModel
{
	#region CTOR

	public FailedViewModel(Bootstrapper bootstrapper, Dispatcher bootstrapperDispatcher, InstallDetectionResult installDetectionResult)
		: base(bootstrapper, bootstrapperDispatcher, installDetectionResult)
	{
  }

	#endregion

	#region PROPERTIES

	/// <summary>
	/// The install has already ended, so there is nothing left to cancel or step back to.
	/// </summary>
	public override bool CanCancel => false;
	public override bool CanGoBackward => false;
	public override string ForwardButtonText => "Finish";

	#endregion
}
