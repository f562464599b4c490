/*
 * Gives every setup wizard page its own view model type, each an IWizardPageViewModel. A page's
 * constructor and the container therefore resolve distinct types, while the wizard drives them all
 * through the shared navigation, validation and cancel members. Apart from IProgressViewModel,
 * which adds one call, the interfaces declare nothing of their own.
 */
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Contracts;

namespace Dalvitec.OPC.SystemTray.Windows.SetupWizard.ViewModels.Contracts;

// The view model of each wizard page, as its page and the DI container name it.

public interface IEnvironmentDetectionViewModel : IWizardPageViewModel { }

public interface IWelcomeViewModel : IWizardPageViewModel { }

public interface IMigrationPreferenceViewModel : IWizardPageViewModel { }

public interface INetworkModeViewModel : IWizardPageViewModel { }

public interface IBridgedNetworkSettingsViewModel : IWizardPageViewModel { }

public interface IHostOnlyNetworkSettingsViewModel : IWizardPageViewModel { }

public interface ISummaryViewModel : IWizardPageViewModel { }

public interface IProgressViewModel : IWizardPageViewModel
{
    void StartSystemConfiguration();
}

public interface IFinishedViewModel : IWizardPageViewModel { }

public interface IFailureViewModel : IWizardPageViewModel { }

public interface ICancelledViewModel : IWizardPageViewModel { }

public interface IUnsupportedDalvitecV5ViewModel : IWizardPageViewModel { }

public interface IRebootPromptViewModel : IWizardPageViewModel { }
