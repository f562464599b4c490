/*
 * Runs a WPF tray application that checks setup status with a local gRPC service over mutual TLS.
 * Startup either kills other copies of the same executable or claims a named mutex so only one
 * copy keeps running. It then registers for messenger notifications and shows the setup wizard or
 * the notification icon. When the wizard closes, the service is asked again: the app shuts down,
 * or it shows the tray and opens a session URL. Closing settings restarts the process, and exit
 * disposes the icon and releases the mutex.
 */
using CommunityToolkit.Mvvm.Messaging;
using Dalvitec.OPC.GRPC;
using static Dalvitec.OPC.GRPC.ApplianceControl;
using static Dalvitec.OPC.GRPC.Configuration;
using Dalvitec.OPC.SystemTray.DependencyInjection;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard;
using Dalvitec.OPC.SystemTray.Windows.SetupWizard.Messages;
using Dalvitec.OPC.SystemTray.Windows.Settings.Messages;
using Grpc.Net.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Windows;
using Application = System.Windows.Application;
using Dalvitec.OPC.SystemTray.Enums;
using Environment = System.Environment;

namespace Dalvitec.OPC.SystemTray {
    public partial class App : Application, IRecipient<SetupWizardClosed>, IRecipient<SaveSettingsClosed> {

        private readonly IMessenger messenger;
        /// <summary>
        /// Holds the mutex only after ExitIfRunning acquired it; while it stays null, exit has
        /// nothing to release.
        /// </summary>
        private System.Threading.Mutex perSessionExecMutex = null;
        private OPCNotificationIcon notificationIcon;
        private WizardWindow wizard;

        public static new App Current => (App)Application.Current;

        public App() {
            CrashHandler.Configure(this);

            var programFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var appRootDir       = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Example: an executable under the Program Files folder stores data in
            // CommonApplicationData\Dalvitec, while any other location keeps data beside the
            // executable.
            AppDataPath          = appRootDir.StartsWith(programFilesPath) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dalvitec") : appRootDir;

            // From here on, relative paths resolve against AppDataPath.
            Directory.SetCurrentDirectory(AppDataPath);

            // Sets the current default culture and language to the system's culture and language
            System.Threading.Thread.CurrentThread.CurrentUICulture = CultureInfo.CurrentCulture;

            // Initialise the DI container as soon as possible. This is required for loading settings, localization, etc.
            Services = ServiceContainer.Configure();

            // Registration happens in ApplicationStartup, so no message reaches this instance
            // before the mutex check passes.
            this.messenger = WeakReferenceMessenger.Default;
        }

        public string AppDataPath { get; }
        public IServiceProvider Services { get; }

        public IConfiguration Configuration => Services.GetRequiredService<IConfiguration>();

        public void Receive(SetupWizardClosed message) {

            // The null-conditional covers a close message arriving when no wizard is held.
            wizard?.Close();
            wizard = null;

            // Make sure the setup is completely done
            string clientCertificatePath = Path.Combine(AppDataPath, "client.pfx");

            // Each call builds its own handler and channel: client.pfx is sent as the client
            // certificate, and the server certificate is checked by the validator built from
            // service.pfx.
            var handler = new HttpClientHandler();
            handler.ServerCertificateCustomValidationCallback = ServiceCertificate.Validator(Path.Combine(AppDataPath, "service.pfx"));

            handler.ClientCertificates.Add(new X509Certificate2(clientCertificatePath));

            var grpcChannelOptions = new GrpcChannelOptions { HttpHandler = handler };
            // The channel is disposed when the method returns; the status call below is
            // synchronous, so it finishes first.
            using var channel = GrpcChannel.ForAddress("https://localhost:28443", grpcChannelOptions);

            var client = new ConfigurationClient(channel);

            var status = client.GetConfigurationStatus(new GetConfigurationStatusRequest());
            bool setupCompleted = status.InitialSetupCompleted;

            if (!setupCompleted) {
                
                // Check if not closed via the cancel button
                if (message.Result != WizardCloseResult.CANCELLED) {
                    Application.Current.Shutdown();
                    return;
                }
                
            }

            ShowNotificationTray();
            LaunchManagementInterface();
        }

        public void Receive(SaveSettingsClosed message) {

            // Restart the app; the new copy must find the per session mutex free, and gets the
            // arguments without the program path.
            Debug.Assert(Environment.ProcessPath != null, "Environment.ProcessPath != null");
            this.perSessionExecMutex?.Dispose();
            Process.Start(Environment.ProcessPath, Environment.GetCommandLineArgs().Skip(1));
            // Shutdown raises Exit, so ApplicationExit runs for this instance too.
            Application.Current.Shutdown();
        }

        private void ApplicationStartup(object sender, StartupEventArgs e) {

            // A true Terminate value kills every other process running this executable, then exits
            // without taking the mutex.
            if (Configuration.GetValue<bool>("Terminate")) {
                TerminateAll();
                Application.Current.Shutdown();
                return;
            }

            if (ExitIfRunning()) {
                Log.Information("Another application is already running and holds the per session mutex. Exiting...");
                Application.Current.Shutdown();
                return;
            }

            // Must precede ShowSetupWindow so the wizard's SetupWizardClosed message reaches
            // Receive.
            this.messenger.RegisterAll(this);

            string clientCertificatePath = Path.Combine(AppDataPath, "client.pfx");

            var handler = new HttpClientHandler();
            handler.ServerCertificateCustomValidationCallback = ServiceCertificate.Validator(Path.Combine(AppDataPath, "service.pfx"));

            handler.ClientCertificates.Add(new X509Certificate2(clientCertificatePath));

            var grpcChannelOptions = new GrpcChannelOptions { HttpHandler = handler };
            using var channel = GrpcChannel.ForAddress("https://localhost:28443", grpcChannelOptions);

            var client = new ConfigurationClient(channel);

            var status = client.GetConfigurationStatus(new GetConfigurationStatusRequest());
            bool setupCompleted = status.InitialSetupCompleted;

            // This status decides only the first screen; Receive asks the service again after the
            // wizard closes.
            if (!setupCompleted) {
                Log.Information("First time setup has not been performed, showing the setup window.");
                ShowSetupWindow();
            }
            else {
                Log.Information("Setup already performed, showing notification tray.");
                ShowNotificationTray();
            }

        }

        private void ApplicationExit(object sender, ExitEventArgs args) {
            Log.Information("Application exit requested, shutting down.");
            
            // The icon is null when only the wizard was shown or startup exited early.
            notificationIcon?.Dispose();

            if (perSessionExecMutex is not null) {
                Log.Information("Releasing per session mutex");
                perSessionExecMutex.ReleaseMutex();
                perSessionExecMutex.Dispose();
            }
        }

        private void ShowSetupWindow() {

            // The scope is disposed when this method returns, but the wizard stays referenced in
            // the field until Receive closes it.
            using var scope = this.Services.CreateScope();

            bool resume = false;
            // The mere presence of a resume file in the user's local Dalvitec folder picks the
            // start page; its contents are never read.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalvitec", "resume");

            if (File.Exists(path)) {
                resume = true;
            }

            this.wizard = scope.ServiceProvider.GetRequiredService<WizardWindow>();
            this.wizard.StartPage = resume ? "progress" : "environmentdetection";

            this.wizard.Start();
            
        }

        /// <summary>
        /// Called from startup or after the wizard closes, so at most one icon is created per run
        /// along either path.
        /// </summary>
        private void ShowNotificationTray() {
            this.notificationIcon = new OPCNotificationIcon();
        }

        private void LaunchManagementInterface() {

            string clientCertificatePath = Path.Combine(AppDataPath, "client.pfx");

            var handler = new HttpClientHandler();
            handler.ServerCertificateCustomValidationCallback = ServiceCertificate.Validator(Path.Combine(AppDataPath, "service.pfx"));

            handler.ClientCertificates.Add(new X509Certificate2(clientCertificatePath));

            var grpcChannelOptions = new GrpcChannelOptions { HttpHandler = handler };
            using var channel = GrpcChannel.ForAddress("https://localhost:28443", grpcChannelOptions);

            var client = new ApplianceControlClient(channel);

            var sessionUrlResponse = client.GenerateSessionUrl(new GenerateSessionUrlRequest());

            var sessionUrl = sessionUrlResponse.SessionURL;

            if (!string.IsNullOrEmpty(sessionUrl)) {
                // UseShellExecute must be true to start a URL, because it opens with the shell's
                // default handler instead of as an executable. A null or empty URL opens nothing.
                Process.Start(new ProcessStartInfo(sessionUrl) { UseShellExecute = true });
            }

        }

        private bool ExitIfRunning() {

            // See if we already have a mutex for running in this context
            System.Threading.Mutex mutex;
            try {
                // The name joins a fixed prefix with the owner's account domain SID; when that SID
                // is null, the prefix alone is used. Passing true requests initial ownership.
                mutex = new System.Threading.Mutex(true, "DALVITEC_EXCLUSIVE_TRAY_USER" + WindowsIdentity.GetCurrent().Owner.AccountDomainSid?.ToString());
            }
            catch (System.Threading.AbandonedMutexException e) {
                // An abandoned mutex is still taken over and owned from here.
                mutex = e.Mutex;
            }

            // If we didn't get a mutex or wait returned false exit because another
            // program is already running
            if (mutex is null || !mutex.WaitOne(TimeSpan.Zero, false)) {
                return true;
            }

            // We acquired a mutex, assign it to our internal variable that will be
            // used when we want to release it
            this.perSessionExecMutex = mutex;
            return false;
        }

        /// <summary>
        /// Processes are matched by the full path of their main module, so copies of the same file
        /// in other folders survive, and this process is skipped by its Id.
        /// </summary>
        private void TerminateAll() {

            foreach (var process in Process.GetProcesses()) {
                try {
                    // Reading MainModule can throw for processes this user cannot inspect; the
                    // catch below skips those.
                    if (process.MainModule is not null) {
                        if (process.Id != Environment.ProcessId && process.MainModule.FileName == Process.GetCurrentProcess().MainModule.FileName) {
                            process.Kill();
                        }
                    }
                } catch (Exception) {
                    // A process that cannot be inspected or killed is skipped, so the scan always
                    // reaches the remaining processes.
                    continue;
                }
                
            }
        }

    }

}
