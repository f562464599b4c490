/*
 * Shows the wizard's failure page and packs log files into a zip for the user. An error text
 * arrives as a FailurePageTransitionRequest message, and the handler only stores it, so the
 * message must come before activation for the view to show it. The two visibility properties are
 * opposites, both driven by whether that text is empty. Log packing runs once per instance,
 * guarded by ZippedLogsDirectory still being empty.
 */
using System.IO.Compression;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using Dalvitec.OPC.SystemTray.Models;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Messages;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels.Contracts;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels;

internal class FailureViewModel : BaseViewModel, IFailureViewModel, IRecipient<FailurePageTransitionRequest>
{
	private const string APPDATA_VENDOR_NAME = "Dalvitec";
	private string zippedLogsDirectory = string.Empty;

	public FailureViewModel(OptionsRoot configurationRoot) : base(configurationRoot)
	{
		Messenger.Register<FailurePageTransitionRequest>(this);
	}

	bool SetupWizard.Contracts.IWizardPageViewModel.IsActive { get => base.IsActive; set => base.IsActive = value; }

	public string ErrorMessage { get; private set; }
	public Visibility IsUnknownError => string.IsNullOrEmpty(ErrorMessage) ? Visibility.Visible : Visibility.Collapsed ;
	public Visibility IsKnownError => string.IsNullOrEmpty(ErrorMessage) ? Visibility.Collapsed: Visibility.Visible;
	public string ZippedLogsDirectory { get => this.zippedLogsDirectory; internal set => SetProperty(ref this.zippedLogsDirectory, value); }

	/// <summary>
	/// The failure page offers no way back to earlier pages.
	/// </summary>
	public override bool CanGoBackward()
	{
		return false;
	}

	void IRecipient<FailurePageTransitionRequest>.Receive(FailurePageTransitionRequest message)
	{
		ErrorMessage = message.Message;
	}

	protected override void OnActivated()
	{
		OnPropertyChanged(nameof(IsUnknownError));
		OnPropertyChanged(nameof(IsKnownError));
		OnPropertyChanged(nameof(ErrorMessage));

		// ZippedLogsDirectory is set only after the archive is complete, so if packing throws it
		// stays empty and a later activation tries again in a new temp folder.
		if (string.IsNullOrEmpty(ZippedLogsDirectory))
		{
			var tempDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(tempDirectory);

			var zippedLogsFilePath = Path.Combine(tempDirectory, "Dalvitec Setup logs.zip");

			var tempLogPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".log");

			try
			{
				using (var archive = ZipFile.Open(zippedLogsFilePath, ZipArchiveMode.Create))
				{
					foreach (var logFile in Directory.EnumerateFiles(App.Current.AppDataPath, "*.log", SearchOption.TopDirectoryOnly))
					{
						// Each log is copied over one shared temp file, overwritten every time,
						// and the zip entry keeps the source file's name; the finally block
						// removes that temp file.
						File.Copy(logFile, tempLogPath, true);
						archive.CreateEntryFromFile(tempLogPath, Path.GetFileName(logFile));
					}

					foreach (var logFile in Directory.EnumerateFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), APPDATA_VENDOR_NAME), "*.log", SearchOption.TopDirectoryOnly))
					{
						File.Copy(logFile, tempLogPath, true);
						archive.CreateEntryFromFile(tempLogPath, Path.GetFileName(logFile));
					}
				}

				ZippedLogsDirectory = tempDirectory;
			}

			finally
			{
			    File.Delete(tempLogPath);
			}
		}
	}
}
