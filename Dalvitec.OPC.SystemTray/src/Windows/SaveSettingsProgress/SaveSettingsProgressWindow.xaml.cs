/*
 * Shows the progress of a settings save and keeps itself open until that save ends. On load it
 * hides the system menu and starts the view model's setup run. Close requests are refused until
 * the view model reports IsFinished. When the view model's completion event fires, the window
 * closes itself on the UI thread and broadcasts SaveSettingsClosed.
 */
using CommunityToolkit.Mvvm.Messaging;
using Dalvitec.OPC.SystemTray.Models;
using Dalvitec.OPC.SystemTray.Windows.Settings.Messages;
using Dalvitec.OPC.SystemTray.Windows.Settings;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Dalvitec.OPC.SystemTray.Windows.SaveSettingsProgress;

/// <summary>
/// Interaction logic for SaveSettingsProgressWindow.xaml
/// </summary>
public partial class SaveSettingsProgressWindow : Window
{
    /// <summary>
    /// GWL_STYLE is the GetWindowLong/SetWindowLong index for the window style, and WS_SYSMENU is
    /// the style bit that Window_Loaded clears.
    /// </summary>
    private const int GWL_STYLE = -16, WS_SYSMENU = 0x80000;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    public SaveSettingsProgressWindow(SaveSettingsProgressViewModel viewModel)
    {
        InitializeComponent();

        DataContext = viewModel;

        viewModel.OnSaveSettingsComplete += OnSaveSettingsComplete;
    }

    /// <summary>
    /// Must be assigned before the window loads, because Window_Loaded starts the run that reads
    /// this configuration.
    /// </summary>
    public OptionsRoot Configuration
    {
        set
            => ((SaveSettingsProgressViewModel)DataContext).Configuration = value;
    }

    /// <summary>
    /// The view model raises this event from a worker thread, so closing and sending go through the
    /// dispatcher.
    /// </summary>
    private void OnSaveSettingsComplete()
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            Close();
            // The app restarts on this message, to follow the new configuration.
            WeakReferenceMessenger.Default.Send(new SaveSettingsClosed());
            return;
        });
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Hide close button by removing WS_SYSMENU from window style
        var hwnd = new WindowInteropHelper(this).Handle;
        SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);

        ((SaveSettingsProgressViewModel)DataContext).StartSetupRunner();
    }

    /// <summary>
    /// IsFinished is set before the completion event is raised, so the Close in
    /// OnSaveSettingsComplete passes this check; any earlier close attempt is cancelled.
    /// </summary>
    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!((SaveSettingsProgressViewModel)DataContext).IsFinished)
            e.Cancel = true;
    }
}
