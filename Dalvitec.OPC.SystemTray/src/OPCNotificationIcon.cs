/*
 * Shows the appliance's state as a Windows tray icon with a context menu and balloon
 * notifications, and sends appliance commands over gRPC. An ApplianceStatusChecker raises status
 * events into OnOPCStatusChanged, which stores the instance list, flags the menu as stale and,
 * only when machine state, OPC state or problem count changes, redraws the icon, tooltip, balloon
 * and menu enablement on the WPF dispatcher. The per-instance menu entries are rebuilt lazily,
 * only when the menu opens and a newer status has arrived. Every command handler opens its own
 * mutually authenticated gRPC channel to a local service, makes one synchronous call and logs an
 * RpcException instead of rethrowing it.
 */
using Dalvitec.OPC.Appliance;
using Dalvitec.OPC.GRPC;
using Dalvitec.OPC.SystemTray.Resources;
using Dalvitec.OPC.SystemTray.Windows.Settings;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Resources;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows;
using System.Windows.Forms;
using static Dalvitec.OPC.GRPC.ApplianceControl;
using ApplianceMachineState = Dalvitec.OPC.GRPC.ApplianceMachineState;

namespace Dalvitec.OPC.SystemTray
{
    /// <summary>
    /// Owns the tray icon, its menu and the status checker, and must be disposed to stop the
    /// checker and release the icon.
    /// </summary>
    public class OPCNotificationIcon : IDisposable
    {
        // Notification tool constants
        private const int NOTIFICATION_BALLOON_TIMEOUT_MS       = 4000;
        /// <summary>
        /// Longest tooltip text kept. Longer notification text is cut to this many characters for
        /// the icon tooltip, while the balloon still shows the full text.
        /// </summary>
        private const int NOTIFICATION_DESCRIPTION_MAX_LENGTH   = 64;
        /// <summary>
        /// Menu index where instance entries begin, just after managementLoginMenuItem (0) and
        /// separator1 (1), so they sit between separator1 and separator2.
        /// </summary>
        private const int MENUSTRIP_INSTANCE_INSERT_AT          = 2;

        private readonly ResourceManager          resourceManager;
        private readonly ApplianceStatusChecker   statusChecker;
        private readonly NotifyIcon               notificationIcon;
        private readonly ContextMenuStrip         menuStrip;
        /// <summary>
        /// separator2 closes off the instance entries and is shown only while at least one instance
        /// entry exists.
        /// </summary>
        private readonly ToolStripSeparator       separator1, separator2, separator3, separator4;
        private readonly ToolStripMenuItem        exitMenuItem;
        private readonly ToolStripMenuItem        startApplianceMenuItem;
        private readonly ToolStripMenuItem        shutdownApplianceMenuItem;
        private readonly ToolStripMenuItem        showApplianceMenuItem;
        private readonly ToolStripMenuItem        resetApplianceMenuItem;
        private readonly ToolStripMenuItem        managementLoginMenuItem;
        private readonly ToolStripMenuItem        settingsMenuItem;

        /// <summary>
        /// Latest instance list from the status checker, or null before any status or when a status
        /// carries none. It is read only when the menu opens.
        /// </summary>
        private IEnumerable<Instance>?         currentInstanceList       = null;
        /// <summary>
        /// Number of instance entries now in the menu, so the next rebuild knows how many items to
        /// remove from MENUSTRIP_INSTANCE_INSERT_AT.
        /// </summary>
        private int                            previousInstanceCount     = 0;
        /// <summary>
        /// Set by each status event and cleared by the rebuild. It is volatile so a write on one
        /// thread is seen by a read on another without a lock.
        /// </summary>
        private volatile bool                  contextMenuUpdateRequired = false;


        /// <summary>
        /// These three values start null, so the first status that carries non-null values differs
        /// from them and triggers the first icon update.
        /// </summary>
        private ApplianceMachineState?         lastKnownMachineState     = null;
        private OPCState?                      lastKnownOpcState         = null;
        private uint?                          lastKnownOpcProblemCount  = null;

        public OPCNotificationIcon()
        {
            // Every icon and text below is looked up by name in this manager. A missing icon name
            // makes the Icon cast store null, and a missing string leaves a null text.
            resourceManager = Resource.ResourceManager;

            //
            // Initialize class objects
            //

            notificationIcon        = new NotifyIcon();
            menuStrip               = new ContextMenuStrip();
            managementLoginMenuItem = new ToolStripMenuItem();
            separator1              = new ToolStripSeparator();
            separator2              = new ToolStripSeparator();
            showApplianceMenuItem   = new ToolStripMenuItem();
            startApplianceMenuItem  = new ToolStripMenuItem();
            resetApplianceMenuItem  = new ToolStripMenuItem();
            shutdownApplianceMenuItem = new ToolStripMenuItem();
            separator3              = new ToolStripSeparator();
            settingsMenuItem        = new ToolStripMenuItem();
            separator4              = new ToolStripSeparator();
            exitMenuItem            = new ToolStripMenuItem();

            // Hidden at start because no instance entries exist yet, and two adjacent separators
            // would show a double line.
            separator2.Visible = false;

            //
            // Configure tray notification icon
            //

            notificationIcon.ContextMenuStrip = menuStrip;
            // Neutral icon shown until the first status arrives.
            notificationIcon.Icon = (Icon)resourceManager.GetObject("Dalvitec")!;
            notificationIcon.Text = resourceManager.GetString("ApplicationName");
            notificationIcon.Visible = true;

            // A left click opens the management interface. The right click is left to the
            // ContextMenuStrip.
            notificationIcon.MouseClick += OnNotificationIconClick;

            //
            // Configure context menu
            //

            menuStrip.Items.AddRange(new ToolStripItem[] { managementLoginMenuItem, separator1, separator2, 
                                                           startApplianceMenuItem, resetApplianceMenuItem, shutdownApplianceMenuItem, 
                                                           separator3, settingsMenuItem, separator4, exitMenuItem });
            // Instance entries are rebuilt when the menu opens, not on every status event, so
            // frequent status updates cost nothing while the menu is closed.
            menuStrip.Opening += OnMenuStripOpening;

            managementLoginMenuItem.Text    = resourceManager.GetString("ManagementLoginMenuItem")!;
            managementLoginMenuItem.Click  += OnManagementLoginClick;

            showApplianceMenuItem.Text      = resourceManager.GetString("ShowApplianceMenuItem")!;
            showApplianceMenuItem.Click    += OnShowApplianceClick;

            // Start, reset and shutdown stay disabled until a status tells which commands fit the
            // machine state.
            startApplianceMenuItem.Enabled  = false;
            startApplianceMenuItem.Text     = resourceManager.GetString("StartApplianceMenuItem")!;
            startApplianceMenuItem.Click   += OnStartApplianceClick;

            resetApplianceMenuItem.Enabled  = false;
            resetApplianceMenuItem.Text     = resourceManager.GetString("ResetApplianceMenuItem")!;
            resetApplianceMenuItem.Click   += OnResetApplianceClick;

            shutdownApplianceMenuItem.Enabled  = false;
            shutdownApplianceMenuItem.Text     = resourceManager.GetString("ShutdownApplianceMenuItem")!;
            shutdownApplianceMenuItem.Click   += OnShutdownApplianceClick;

            settingsMenuItem.Text           = resourceManager.GetString("SettingsMenuItem")!;
            settingsMenuItem.Click         += OnShowSettingsClick;

            exitMenuItem.Text               = resourceManager.GetString("ExitMenuItem")!;
            exitMenuItem.Click             += OnExitDalvitecClick;

            //
            // Configure status checker
            //

            statusChecker = new ApplianceStatusChecker();

            // The handler is attached before Start so that no status raised right after starting
            // is missed, and the whole menu is built by then for the handler to use.
            statusChecker.ApplianceStateChanged += OnOPCStatusChanged;
            statusChecker.Start();
        }

        /// <summary>
        /// Stops the status checker before releasing the tray icon.
        /// </summary>
        public void Dispose()
        {
            Log.Debug("Disposing notification tray");
            statusChecker.Dispose();

            notificationIcon?.Dispose();
        }

        /// <summary>
        /// Maps the last known state onto menu enablement, icon, tooltip and balloon.
        /// Dispatcher.Invoke runs the work on the WPF application's UI thread and blocks the caller
        /// until it finishes.
        /// </summary>
        private void UpdateOPCIconAndNotification()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Every case sets notificationText before use, so the compiler accepts the
                // unassigned declaration below.
                string notificationTitle = resourceManager.GetString("NotificationToolTipTitle")!;
                string notificationText;
                
                // A null state matches no case and falls to the default branch.
                switch (lastKnownMachineState)
                {
                    // With no appliance present, every appliance command is disabled.
                    case ApplianceMachineState.Missing:
                        managementLoginMenuItem.Enabled           = false;
                        showApplianceMenuItem.Enabled             = false;
                        startApplianceMenuItem.Enabled            = false;
                        resetApplianceMenuItem.Enabled            = false;
                        shutdownApplianceMenuItem.Enabled         = false;
                        notificationText                          = resourceManager.GetString("ApplianceMissingStateNotificationText")!;
                        notificationIcon.Icon                     = (Icon)resourceManager.GetObject("Dalvitec-error")!;
                        // The cut keeps the first NOTIFICATION_DESCRIPTION_MAX_LENGTH characters.
                        // An 80-character text becomes 64 characters, and a 30-character text is
                        // kept whole because Math.Min picks its length, so Substring never runs
                        // past the end.
                        notificationIcon.Text                     = notificationText.Substring(0, Math.Min(notificationText.Length, NOTIFICATION_DESCRIPTION_MAX_LENGTH));
                        notificationIcon.ShowBalloonTip(NOTIFICATION_BALLOON_TIMEOUT_MS, notificationTitle, notificationText, ToolTipIcon.Error);
                        break;
                    // A powered-off appliance can only be started or shown.
                    case ApplianceMachineState.Off:
                        managementLoginMenuItem.Enabled           = false;
                        showApplianceMenuItem.Enabled             = true;
                        startApplianceMenuItem.Enabled            = true;
                        resetApplianceMenuItem.Enabled            = false;
                        shutdownApplianceMenuItem.Enabled         = false;
                        notificationText                          = resourceManager.GetString("AppliancePoweredOffNotificationText")!;
                        notificationIcon.Icon                     = (Icon)resourceManager.GetObject("Dalvitec-stopped")!;
                        notificationIcon.Text                     = notificationText.Substring(0, Math.Min(notificationText.Length, NOTIFICATION_DESCRIPTION_MAX_LENGTH));
                        notificationIcon.ShowBalloonTip(NOTIFICATION_BALLOON_TIMEOUT_MS, notificationTitle, notificationText, ToolTipIcon.Info);
                        break;
                    // While starting, the appliance can be reset or shut down but not started
                    // again.
                    case ApplianceMachineState.Starting:
                        managementLoginMenuItem.Enabled           = false;
                        showApplianceMenuItem.Enabled             = true;
                        startApplianceMenuItem.Enabled            = false;
                        resetApplianceMenuItem.Enabled            = true;
                        shutdownApplianceMenuItem.Enabled         = true;
                        notificationText                          = resourceManager.GetString("ApplianceStartingUpNotificationText")!;
                        notificationIcon.Icon                     = (Icon)resourceManager.GetObject("Dalvitec-starting")!;
                        notificationIcon.Text                     = notificationText.Substring(0, Math.Min(notificationText.Length, NOTIFICATION_DESCRIPTION_MAX_LENGTH));
                        notificationIcon.ShowBalloonTip(NOTIFICATION_BALLOON_TIMEOUT_MS, notificationTitle, notificationText, ToolTipIcon.Info);
                        break;
                    // While stopping, only reset stays available among the commands.
                    case ApplianceMachineState.Stopping:
                        managementLoginMenuItem.Enabled           = false;
                        showApplianceMenuItem.Enabled             = true;
                        startApplianceMenuItem.Enabled            = false;
                        resetApplianceMenuItem.Enabled            = true;
                        shutdownApplianceMenuItem.Enabled         = false;
                        notificationText                          = resourceManager.GetString("ApplianceShuttingDownNotificationText")!;
                        notificationIcon.Icon                     = (Icon)resourceManager.GetObject("Dalvitec-stopping")!;
                        notificationIcon.Text                     = notificationText.Substring(0, Math.Min(notificationText.Length, NOTIFICATION_DESCRIPTION_MAX_LENGTH));
                        notificationIcon.ShowBalloonTip(NOTIFICATION_BALLOON_TIMEOUT_MS, notificationTitle, notificationText, ToolTipIcon.Info);
                        break;
                    // Only a running appliance enables management login. The icon and text then
                    // depend on the OPC state inside it.
                    case ApplianceMachineState.Running:
                        managementLoginMenuItem.Enabled           = true;
                        showApplianceMenuItem.Enabled             = true;
                        startApplianceMenuItem.Enabled            = false;
                        resetApplianceMenuItem.Enabled            = true;
                        shutdownApplianceMenuItem.Enabled         = true;

                        // A null or unlisted OPC state goes to the default branch below, shown as
                        // an error with the red icon.
                        switch (lastKnownOpcState)
                        {
                            case OPCState.AvailableOk:
                                notificationText                  = resourceManager.GetString("ApplianceRunningOkStateNotificationText")!;
                                notificationIcon.Icon             = (Icon)resourceManager.GetObject("Dalvitec-ok")!;
                                notificationIcon.Text             = notificationText.Substring(0, Math.Min(notificationText.Length, NOTIFICATION_DESCRIPTION_MAX_LENGTH));
                                notificationIcon.ShowBalloonTip(NOTIFICATION_BALLOON_TIMEOUT_MS, notificationTitle, notificationText, ToolTipIcon.Info);
                                break;
                            case OPCState.AvailableWarning:
                                // The problem count fills the resource's format placeholder. A
                                // null count formats as an empty string.
                                notificationText                  = String.Format(resourceManager.GetString("ApplianceRunningWarningStateNotificationText")!, lastKnownOpcProblemCount);
                                notificationIcon.Icon             = (Icon)resourceManager.GetObject("Dalvitec-orange")!;
                                notificationIcon.Text             = notificationText.Substring(0, Math.Min(notificationText.Length, NOTIFICATION_DESCRIPTION_MAX_LENGTH));
                                notificationIcon.ShowBalloonTip(NOTIFICATION_BALLOON_TIMEOUT_MS, notificationTitle, notificationText, ToolTipIcon.Warning);
                                break;
                            case OPCState.AvailableError:
                                notificationText                  = String.Format(resourceManager.GetString("ApplianceRunningErrorStateNotificationText")!, lastKnownOpcProblemCount);
                                notificationIcon.Icon             = (Icon)resourceManager.GetObject("Dalvitec-red")!;
                                notificationIcon.Text             = notificationText.Substring(0, Math.Min(notificationText.Length, NOTIFICATION_DESCRIPTION_MAX_LENGTH));
                                notificationIcon.ShowBalloonTip(NOTIFICATION_BALLOON_TIMEOUT_MS, notificationTitle, notificationText, ToolTipIcon.Error);
                                break;
                            default:
                                notificationText                  = resourceManager.GetString("ApplianceRunningUnknownStateNotificationText")!;
                                notificationIcon.Icon             = (Icon)resourceManager.GetObject("Dalvitec-red")!;
                                notificationIcon.Text             = notificationText.Substring(0, Math.Min(notificationText.Length, NOTIFICATION_DESCRIPTION_MAX_LENGTH));
                                notificationIcon.ShowBalloonTip(NOTIFICATION_BALLOON_TIMEOUT_MS, notificationTitle, notificationText, ToolTipIcon.Error);
                                break;
                        }

                        break;
                    // Unknown or null machine state: the menu items keep whatever enablement an
                    // earlier case or the constructor gave them, and only the icon and text
                    // change.
                    default:
                        notificationText                          = resourceManager.GetString("ApplianceUnknownStateNotificationText")!;
                        notificationIcon.Icon                     = (Icon)resourceManager.GetObject("Dalvitec")!;
                        notificationIcon.Text                     = notificationText.Substring(0, Math.Min(notificationText.Length, NOTIFICATION_DESCRIPTION_MAX_LENGTH));
                        notificationIcon.ShowBalloonTip(NOTIFICATION_BALLOON_TIMEOUT_MS, notificationTitle, notificationText, ToolTipIcon.Error);
                        break;
                }
            });
        }

        /// <summary>
        /// Runs on menu opening and does nothing unless a status arrived since the last rebuild.
        /// </summary>
        private void UpdateContextMenuInstanceList()
        {
            if (contextMenuUpdateRequired)
            {
                // The flag is cleared before the list is read, so a status that arrives meanwhile
                // marks the menu for the next opening.
                contextMenuUpdateRequired = false;
                // Local copy of the field, so the count and the loop below see the same list even
                // if a new status replaces the field meanwhile.
                var currentInstanceList = this.currentInstanceList;

                // Remove previous instance menu list

                for (int index = 1; index <= previousInstanceCount; index++)
                {
                    // Each removal shifts the next instance entry down to the same index. With 3
                    // old entries at indices 2, 3 and 4, three RemoveAt(2) calls clear them and
                    // leave separator2 at index 2.
                    menuStrip.Items.RemoveAt(MENUSTRIP_INSTANCE_INSERT_AT);
                }

                // Count() enumerates the list once. A null list counts as 0, so no entries are
                // added and separator2 is hidden.
                int currentInstanceCount = currentInstanceList?.Count() ?? 0;

                // Add new list of instances

                if (currentInstanceList != null)
                {
                    // Entries go in order from index 2, pushing separator2 and the later items
                    // down. With 2 instances they take indices 2 and 3, and separator2 moves to 4.
                    int insertAt = MENUSTRIP_INSTANCE_INSERT_AT;
                    var formatString = resourceManager.GetString("OpenDalvitecInstanceMenuItem")!;

                    foreach (var instance in currentInstanceList)
                    {
                        // The label comes from the resource format with the instance name. The Tag
                        // keeps the instance URL for OnOpenInstanceClick.
                        var toolStripOpenInstance = new ToolStripMenuItem(
                            string.Format(formatString, instance.Name), 
                            null, 
                            OnOpenInstanceClick)
                        {
                            Tag = instance.AgentAppURL
                        };

                        menuStrip.Items.Insert(insertAt++, toolStripOpenInstance);
                    }
                }

                // Redisplay context menu items 

                separator2.Visible = currentInstanceCount > 0;

                // Recorded so the next rebuild removes exactly the entries added here.
                previousInstanceCount     = currentInstanceCount;
            }
        }

        /// <summary>
        /// Asks the local management service for a session URL and opens it with the shell. The
        /// call is synchronous, so the UI thread waits for the reply.
        /// </summary>
        private void LaunchManagementInterface()
        {
            // Client certificate that the service receives during the TLS handshake. It is loaded
            // before the try, so a missing or unreadable file throws to the caller and is not
            // logged here.
            string   pfxFilename    = Path.Combine(App.Current.AppDataPath, "client.pfx");
            // Server certificates are checked by the callback that ServiceCertificate.Validator
            // builds from service.pfx, in place of the default validation.
            var      httpHandler    = new HttpClientHandler()
            {
                ServerCertificateCustomValidationCallback = ServiceCertificate.Validator(Path.Combine(App.Current.AppDataPath, "service.pfx"))
            };

            httpHandler.ClientCertificates.Add(new X509Certificate2(pfxFilename));

            var channelOptions = new GrpcChannelOptions()
            {
                HttpHandler = httpHandler
            };

            // The channel is disposed when the method returns, so each call opens and closes its
            // own connection.
            using var channel     = GrpcChannel.ForAddress("https://localhost:28443", channelOptions);
            var client      = new ApplianceControlClient(channel);
            GRPC.GenerateSessionUrlResponse reply;
            try
            {
                reply       = client.GenerateSessionUrl(new GRPC.GenerateSessionUrlRequest());
            }
            catch (RpcException ex)
            {
                // RPC failures are logged and end the method without opening anything.
                Log.Error(ex, "The management service could not generate a session URL.");
                return;
            }
            var sessionUrl  = reply.SessionURL;

            // An empty or null URL means nothing to open, so no process starts.
            if (!string.IsNullOrEmpty(sessionUrl))
            {
                // UseShellExecute lets the system open the URL with its default handler. Without
                // it, Process.Start would try to run the URL as a program.
                Process.Start(new ProcessStartInfo(sessionUrl) { UseShellExecute = true });
            }
        }

        /// <summary>
        /// Runs for each status the checker reports. The instance list is always taken, but the
        /// costly icon and balloon update runs only when one of the three shown values changed, so
        /// a repeated identical status shows no new balloon.
        /// </summary>
        private void OnOPCStatusChanged(ApplianceStatus applianceStatus)
        {
            currentInstanceList = applianceStatus.Instances;
            // Set after the list is stored, so a menu opening that sees the flag also sees this
            // list.
            contextMenuUpdateRequired = true;

            if (lastKnownMachineState != applianceStatus.ApplianceMachineState ||
                lastKnownOpcState != applianceStatus.OPCState ||
                lastKnownOpcProblemCount != applianceStatus.ProblemCount)
            {
                lastKnownMachineState    = applianceStatus.ApplianceMachineState;
                lastKnownOpcState        = applianceStatus.OPCState;
                lastKnownOpcProblemCount = applianceStatus.ProblemCount;

                UpdateOPCIconAndNotification();
            }
        }

        /// <summary>
        /// Refreshes the instance entries just before the menu appears.
        /// </summary>
        private void OnMenuStripOpening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            UpdateContextMenuInstanceList();
        }

        /// <summary>
        /// The clicked entry's Tag holds its instance URL. A null Tag casts to null and is skipped
        /// by the empty check.
        /// </summary>
        private void OnOpenInstanceClick(object? sender, EventArgs e)
        {
            var url = (string)((ToolStripMenuItem)sender!).Tag;

            if (!string.IsNullOrEmpty(url))
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
        }

        /// <summary>
        /// Only the left button launches. Other buttons do nothing here.
        /// </summary>
        private void OnNotificationIconClick(object? sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                LaunchManagementInterface();
            }
        }

        private void OnManagementLoginClick(object? sender, EventArgs e)
        {
            LaunchManagementInterface();
        }

        /// <summary>
        /// The window is taken from the application's service provider, and GetRequiredService
        /// throws if SettingsWindow is not registered there.
        /// </summary>
        private void OnShowSettingsClick(object? sender, EventArgs e)
        {
            var settingsWindow = App.Current.Services.GetRequiredService<SettingsWindow>();
            settingsWindow.Show();
        }

        private void OnShowApplianceClick(object? sender, EventArgs e)
        {

        }

        /// <summary>
        /// Sends a start command over its own client-certificate channel, the same setup as
        /// LaunchManagementInterface. The state change itself is reported later through a status
        /// event, not here.
        /// </summary>
        private void OnStartApplianceClick(object? sender, EventArgs e)
        {
            string   pfxFilename   = Path.Combine(App.Current.AppDataPath, "client.pfx");
            var      httpHandler   = new HttpClientHandler()
            {
                ServerCertificateCustomValidationCallback = ServiceCertificate.Validator(Path.Combine(App.Current.AppDataPath, "service.pfx"))
            };

            httpHandler.ClientCertificates.Add(new X509Certificate2(pfxFilename));

            var channelOptions = new GrpcChannelOptions()
            {
                HttpHandler = httpHandler
            };
            using var channel     = GrpcChannel.ForAddress("https://localhost:28443", channelOptions);
            var client      = new ApplianceControlClient(channel);

            try
            {
                // A synchronous unary call, so the click handler waits for the service to answer.
                client.StartAppliance(new StartApplianceRequest());
            }
            catch (RpcException ex)
            {
                // The failure is only logged, and the menu stays as the last status left it.
                Log.Error(ex, "The management service could not start the appliance.");
            }
        }

        /// <summary>
        /// Sends a shutdown command with the same channel setup and error handling as
        /// OnStartApplianceClick.
        /// </summary>
        private void OnShutdownApplianceClick(object? sender, EventArgs e)
        {
            string   pfxFilename   = Path.Combine(App.Current.AppDataPath, "client.pfx");
            var      httpHandler   = new HttpClientHandler()
            {
                ServerCertificateCustomValidationCallback = ServiceCertificate.Validator(Path.Combine(App.Current.AppDataPath, "service.pfx"))
            };

            httpHandler.ClientCertificates.Add(new X509Certificate2(pfxFilename));

            var channelOptions = new GrpcChannelOptions()
            {
                HttpHandler = httpHandler
            };
            using var channel     = GrpcChannel.ForAddress("https://localhost:28443", channelOptions);
            var client      = new ApplianceControlClient(channel);

            try
            {
                client.ShutdownAppliance(new ShutdownApplianceRequest());
            }
            catch (RpcException ex)
            {
                Log.Error(ex, "The management service could not shut down the appliance.");
            }
        }

        /// <summary>
        /// Sends a reset command with the same channel setup and error handling as
        /// OnStartApplianceClick.
        /// </summary>
        private void OnResetApplianceClick(object? sender, EventArgs e)
        {
            string   pfxFilename   = Path.Combine(App.Current.AppDataPath, "client.pfx");
            var      httpHandler   = new HttpClientHandler()
            {
                ServerCertificateCustomValidationCallback = ServiceCertificate.Validator(Path.Combine(App.Current.AppDataPath, "service.pfx"))
            };

            httpHandler.ClientCertificates.Add(new X509Certificate2(pfxFilename));

            var channelOptions = new GrpcChannelOptions()
            {
                HttpHandler = httpHandler
            };
            using var channel     = GrpcChannel.ForAddress("https://localhost:28443", channelOptions);
            var client      = new ApplianceControlClient(channel);

            try
            {
                client.ResetAppliance(new ResetApplianceRequest());
            }
            catch (RpcException ex)
            {
                Log.Error(ex, "The management service could not reset the appliance.");
            }
        }

        /// <summary>
        /// Ends the WPF application and does not dispose this object itself.
        /// </summary>
        private void OnExitDalvitecClick(object? sender, EventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
        }
    }
}
