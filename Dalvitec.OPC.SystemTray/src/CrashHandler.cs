/*
 * Sets up process-wide logging to both Sentry and a local file, and logs any exception that
 * reaches the WPF dispatcher unhandled. Configure replaces Serilog's static Log.Logger, so it must
 * run before anything logs through Log. LogFileDataPath picks the folder the file sink writes to.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Threading;
using Microsoft.Win32;
using Sentry;
using Serilog;
using Serilog.Events;
using Serilog.Sinks.File;

namespace Dalvitec.OPC.SystemTray
{
    internal static class CrashHandler
    {
        public const string SENTRY_DSN = "https://examplepublickey@o0.ingest.sentry.io/0";
        /// <summary>
        /// ProcessId and ThreadId are filled by the enrichers added in Configure.
        /// </summary>
        public const string LOG_OUTPUT_TEMPLATE = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] ({ProcessId}/{ThreadId}) {Message:lj} {NewLine}{Exception}";

        public const string APPLICATION_DATA_FOLDER_NAME = "Dalvitec";
        public const string LOG_FILE_NAME = "dalvitec.log";

        public static string LogFileDataPath
        {
            get
            {
                string programFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                var codeBaseLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                // For example, an assembly under the Program Files folder logs to the Dalvitec
                // folder in local app data, while an assembly anywhere else logs beside itself.
                if (!codeBaseLocation.StartsWith(programFilesPath))
                {
                    return codeBaseLocation;
                }

                var applicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(applicationData, APPLICATION_DATA_FOLDER_NAME);
            }
        }

        public static void Configure(App app)
        {
            // The file sink uses shared: true so that several processes can append to the same log
            // file.
            Log.Logger = new LoggerConfiguration()
                .WriteTo.Sentry(o =>
                {
                    o.Dsn = SENTRY_DSN;
                    // Global mode shares one Sentry scope across all threads of the process.
                    o.IsGlobalModeEnabled = true;
                    o.MinimumBreadcrumbLevel = LogEventLevel.Debug;
                    o.DefaultTags.Add("VSBuildConfiguration", "release");

                    using (var ntCurrentVersion = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    {
                        var productName = ntCurrentVersion?.GetValue("ProductName")?.ToString();
                        // A missing key or value gives an empty tag rather than failing setup.
                        o.DefaultTags.Add("os.full_name", productName ?? string.Empty);
                    }
                })
                .WriteTo.File(Path.Combine(LogFileDataPath, LOG_FILE_NAME), LogEventLevel.Verbose, outputTemplate: LOG_OUTPUT_TEMPLATE, shared: true)
                .Enrich.WithEnvironmentUserName()
                .Enrich.WithMachineName()
                .Enrich.WithProcessId()
                .Enrich.WithThreadId()
                .Enrich.WithThreadName()
                .Enrich.WithProcessName()
                .CreateLogger();

            app.DispatcherUnhandledException += OnDispatcherUnhandledException;
        }

        private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Log.Fatal(e.Exception, "Unhandled exception occurred");
            // Leaving Handled false lets the dispatcher's default handling end the app after the
            // fatal entry is logged.
            e.Handled = false;
        }
    }
}
