using System.Windows;

namespace Dalvitec.OPC.SystemTray.Windows.Settings;

/// <summary>
/// Interaction logic for SettingsWindow.xaml
/// </summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow(SettingsViewModel viewModel)
    {
        InitializeComponent();

        // Activating the view model loads the configuration from the service; it is loaded
        // before the bindings first read the view model, which raises no change for it.
        viewModel.IsActive = true;

        DataContext = viewModel;
    }
}
