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

        DataContext = viewModel;

        // Activating the view model loads the configuration from the service.
        viewModel.IsActive = true;
    }
}
