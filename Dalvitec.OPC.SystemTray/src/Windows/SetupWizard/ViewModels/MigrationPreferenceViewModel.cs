/*
 * Lets the user choose between migrating and disabling the existing service, recording the choice
 * as MigrationPreference in the shared model. Each flag's setter writes the model only when set to
 * true, so clearing a flag leaves the previous preference in place, and then sends
 * UIControlStatusChanged. Moving forward and validation both need a preference other than None.
 */
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using Dalvitec.OPC.SystemTray.Enums;
using Dalvitec.OPC.SystemTray.Models;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Messages;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels.Contracts;
using MigrationPreference = Dalvitec.OPC.GRPC.MigrationPreference;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels;
internal class MigrationPreferenceViewModel : BaseViewModel, IMigrationPreferenceViewModel
{
	private bool isMigrateExistingService;
	private bool isDisableExistingService;

	public MigrationPreferenceViewModel(OptionsRoot configurationRoot) : base(configurationRoot)
	{
	}

	public bool IsMigrateExistingServiceEnabled => this.model.Migration.IsMigrationPermitted;

	public List<MigrationOptions.PreMigrationIssue> MigrationIssues => this.model.Migration.PreMigrationIssues;

	public Visibility MigrateIssuesVisibility => this.model.Migration.PreMigrationIssues.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

	public bool IsMigrateExistingService
	{
		get => this.isMigrateExistingService;
		set
		{
			SetProperty(ref this.isMigrateExistingService, value);
			if (value)
			{
				this.model.Migration.MigrationPreference = MigrationPreference.Migrate;
				Messenger.Send<UIControlStatusChanged>();
			}
		}
	}

	public bool IsDisableExistingService
	{
		get => this.isDisableExistingService;
		set
		{
			SetProperty(ref this.isDisableExistingService, value);

			if (value)
			{
				this.model.Migration.MigrationPreference = MigrationPreference.Disable;
				Messenger.Send<UIControlStatusChanged>();
			}
		}
	}

	/// <summary>
	/// Always goes back to welcome and forward to the host-only network page; this page never
	/// routes to bridged settings.
	/// </summary>
	public override string GetPreviousPage()
	{
		return "welcome";
	}

	public override string GetNextPage()
	{
		return "host_only_network";
	}

	public override bool CanGoForward()
	{
		return this.model.Migration.MigrationPreference != MigrationPreference.None;
	}

	public override bool Validate()
	{
		return this.model.Migration.MigrationPreference != MigrationPreference.None && base.Validate();
	}

	protected override void OnActivated()
	{
		// Migration permission and issues are read from the model on demand, so activation raises
		// change events for the view to pick up the model's current values.
		OnPropertyChanged(nameof(IsMigrateExistingServiceEnabled));
		OnPropertyChanged(nameof(MigrateIssuesVisibility));
		OnPropertyChanged(nameof(MigrationIssues));
	}

	bool SetupWizard.Contracts.IWizardPageViewModel.IsActive { get => base.IsActive; set => base.IsActive = value; }
}
