/*
 * Builds the command-line tree and runs it inside a generic host. The host supplies logging,
 * layered configuration and the options each command handler receives by injection. A single
 * configuration writer is created first. It seeds configuration.xml when the file is missing,
 * serves as that file's XML source, and is registered as a singleton for the import command.
 * Logging goes to Sentry and to a size-limited file. AppDataPath creates its folder on first use.
 * Every command added in BuildCommandLine is paired with its handler in Main.
 */
using Dalvitec.OPC.Configuration.Options;
using Dalvitec.OPC.Configuration.Contracts;
using Dalvitec.OPC.Configuration;
using Dalvitec.OPC.GRPC;
using Dalvitec.OPC.ManagementCLI.Commands;
using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.Hosting;
using System.CommandLine.Parsing;
using Grpc.Net.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Sentry.Serilog;
using Serilog;
using Path = System.IO.Path;
using Environment = System.Environment;

namespace Dalvitec.OPC.ManagementCLI
{
    public static class Program
    {
        /// <summary>
        /// Sentry destination for log events; the sink reports to this value.
        /// </summary>
        private const string SENTRY_DSN = "https://examplePublicKey@o0.ingest.sentry.io/0";

        /// <summary>
        /// Serilog template giving millisecond timestamps with offset, a three-letter level and the
        /// thread id on each line.
        /// </summary>
        private const string LOG_OUTPUT_TEMPLATE = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] ({ThreadId}) {Message:lj} {NewLine}{Exception}";

        /// <summary>
        /// The name of the folder in <see cref="Environment.SpecialFolder.CommonApplicationData"/> creating in <see cref="AppDataPath"/>
        /// </summary>
        private const string APPDATA_VENDOR_NAME = "Dalvitec";

        /// <summary>
        /// The name of the log file on disk
        /// </summary>
        private const string LOG_FILE_NAME = "dalvitec-cli.log";

        /// <summary>
        /// Gets the local log file path
        /// </summary>
        public static string LogFileDataPath
        {
            get
            {
                // LogFileDataPath puts logs beside the executable when it runs from outside
                // Program Files. A copy in C:\Tools logs to C:\Tools, while an installed copy
                // under Program Files logs to LocalApplicationData\Dalvitec.
                var programFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                var executablePath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly()!.Location);

                if (!executablePath!.StartsWith(programFilesPath))
                {
                    return executablePath;
                }

                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), APPDATA_VENDOR_NAME);
            }
        }

        /// <summary>
        /// Gets the folder that the application stores data in. This path will be under
        /// the environment special folder <see cref="Environment.SpecialFolder.CommonApplicationData"/>
        /// with the <see cref="APPDATA_VENDOR_NAME"/> appended.
        ///
        /// For example, this path may typically be:
        ///   C:\ProgramData\Dalvitec
        /// </summary>
        public static string AppDataPath
        {
            get
            {
                // The folder is checked and created on every access, so callers can write into it
                // straight away.
                var appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), APPDATA_VENDOR_NAME);

                if (!Directory.Exists(appDataPath))
                {
                    Directory.CreateDirectory(appDataPath);
                }

                return appDataPath;
            }
        }

        private static async Task<int> Main(string[] args)
        {
            // Create the configuration writer
            IObjectFileWriter<OptionsRoot> configurationFileWriter = CreateConfigurationWriter();

            return await BuildCommandLine()
                .UseHost(
                    _ => Host.CreateDefaultBuilder(args),
                    builder =>
                    {
                        // The environment name "CLI" decides which appsettings.{environment}.json
                        // file the default builder looks for.
                        builder.UseEnvironment("CLI");

                        // Configure CLI logging
                        builder.ConfigureLogging(loggingBuilder =>
                        {
                            // Log.Logger is global, and dispose: true below lets the logging
                            // provider flush and dispose it when the host shuts down.
                            Log.Logger = new LoggerConfiguration()
                                .WriteTo.Sentry(o =>
                                {
                                    o.Dsn = SENTRY_DSN;
                                    // Global mode keeps one Sentry scope for the whole process,
                                    // which suits a single-user command-line program.
                                    o.IsGlobalModeEnabled = true;
                                    o.MinimumBreadcrumbLevel = Serilog.Events.LogEventLevel.Debug;
                                    o.DefaultTags.Add("VSBuildConfiguration", "release");

                                    // Send OS name to Sentry
                                    using var hklm = Registry.LocalMachine?.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");
                                    // A missing registry key or value is tagged as an empty string
                                    // rather than left out.
                                    var productName = hklm?.GetValue("ProductName")?.ToString();
                                    o.DefaultTags.Add("os.full_name", productName ?? string.Empty);
                                })
                                .WriteTo.File(Path.Combine(LogFileDataPath, LOG_FILE_NAME),
                                    outputTemplate: LOG_OUTPUT_TEMPLATE,
                                    fileSizeLimitBytes: 1024 * 1024 * 1024 // 1GB
                                )
                                .Enrich.WithEnvironmentUserName()
                                .Enrich.WithMachineName()
                                .Enrich.WithThreadId()
                                .Enrich.WithThreadName()
                                .Enrich.WithProcessId()
                                .Enrich.WithProcessName()
                                .CreateLogger();

                            // Clearing providers removes the default builder's console and other
                            // loggers, leaving Serilog as the only sink.
                            loggingBuilder.ClearProviders();
                            loggingBuilder.AddSerilog(dispose: true);
                        });


                        builder
                            .ConfigureAppConfiguration((hostBuilder, configurationBuilder) =>
                            {
                                // A default OptionsRoot is written when the file is absent, so the
                                // XML source below has a file to read and watch.
                                if (!File.Exists(configurationFileWriter.ObjectSavePath))
                                {
                                    configurationFileWriter.Write(new OptionsRoot());
                                }

                                var commonAppDataPath = AppDataPath;

                                // Later sources override earlier ones: the first in-memory
                                // defaults, then the XML file, then command-line arguments, then
                                // the last in-memory block. The XML file can therefore replace the
                                // GUID-named ApplianceStoragePath, which is otherwise new on each
                                // run. The three values in the last block cannot be overridden by
                                // either the XML file or the command line.
                                IConfigurationRoot appConfiguration = configurationBuilder
                                    .AddInMemoryCollection(new Dictionary<string, string>
                                    {
                                        ["HyperV:ApplianceDownloadUrl"] = "https://get.dalvitec.example/amd64/dalvitec-hyperv.zip",
                                        ["HyperV:ApplianceStoragePath"] = Path.Combine(commonAppDataPath, Guid.NewGuid().ToString()),

                                        ["VirtualBox:ApplianceDownloadUrl"] = "https://get.dalvitec.example/amd64/dalvitec-virtualbox.ova",
                                        ["VirtualBox:ApplianceStoragePath"] = Path.Combine(commonAppDataPath, Guid.NewGuid().ToString())
                                    })
                                    .AddXmlFile(configurationFileWriter.ObjectSavePath, optional: true, reloadOnChange: true)
                                    .AddCommandLine(Environment.GetCommandLineArgs())
                                    .AddInMemoryCollection(new Dictionary<string, string>
                                    {
                                        ["HyperV:ApplianceLocalFileName"] = Path.Combine(commonAppDataPath, "dalvitec-hyperv.zip"),
                                        ["VirtualBox:ApplianceLocalFileName"] = Path.Combine(commonAppDataPath, "dalvitec-virtualbox.ova"),
                                        ["Application:CommonAppDataStoragePath"] = commonAppDataPath,
                                    })
                                    .Build();

                                // Bind "Application" configuration section to the ApplicationOptions class
                                appConfiguration.Bind("Application", new ApplicationOptions());
                                appConfiguration.Bind("Appliance", new ApplianceOptions());
                                appConfiguration.Bind("Network", new NetworkOptions());
                                appConfiguration.Bind("HyperV", new HyperVOptions());
                                appConfiguration.Bind("VirtualBox", new VirtualBoxOptions());
                            })
                            .ConfigureServices((hostBuilder, services) =>
                            {
                                // Each Configure call binds a section into IOptions<T>.
                                // RemoveVMCommand.Handler receives ApplianceOptions this way.
                                services.Configure<ApplicationOptions>(hostBuilder.Configuration.GetSection("Application"));
                                services.Configure<ApplianceOptions>(hostBuilder.Configuration.GetSection("Appliance"));
                                services.Configure<NetworkOptions>(hostBuilder.Configuration.GetSection("Network"));
                                services.Configure<HyperVOptions>(hostBuilder.Configuration.GetSection("HyperV"));
                                services.Configure<VirtualBoxOptions>(hostBuilder.Configuration.GetSection("VirtualBox"));

                                // Registering the existing instance lets
                                // ImportLegacyConfigurationCommand.Handler write to the same
                                // configuration.xml path that was seeded above.
                                services.AddSingleton(configurationFileWriter);
                            })
                            .UseCommandHandler<CleanupCommand, CleanupCommand.Handler>()
                            .UseCommandHandler<ImportLegacyConfigurationCommand, ImportLegacyConfigurationCommand.Handler>()
                            .UseCommandHandler<GenerateClientCertificateCommand, GenerateClientCertificateCommand.Handler>()
                            .UseCommandHandler<GenerateServerCertificateCommand, GenerateServerCertificateCommand.Handler>()
                            .UseCommandHandler<RemoveVMCommand, RemoveVMCommand.Handler>()
                            .UseCommandHandler<ShowConfigCommand, ShowConfigCommand.Handler>()
                            .UseCommandHandler<AutoUpdateCommand, AutoUpdateCommand.Handler>();
                    })
                .UseDefaults()
                .Build()
                .InvokeAsync(args);
        }

        /// <summary>
        /// Create the configuration file writer
        /// </summary>
        private static IObjectFileWriter<OptionsRoot> CreateConfigurationWriter()
        {
            // configuration.xml lives under AppDataPath, and Main reads the same file as the XML
            // configuration source.
            return new ObjectFileWriter<OptionsRoot>(Path.Combine(
                AppDataPath,
                "configuration.xml"
            ));
        }

        /// <summary>
        /// Build the command line parser
        /// </summary>
        private static CommandLineBuilder BuildCommandLine()
        {
            // A command added here needs a matching UseCommandHandler pairing in Main, which gives
            // it a handler resolved from the host's services.
            var root = new RootCommand("");
            root.AddCommand(new CleanupCommand());
            root.AddCommand(new ImportLegacyConfigurationCommand());
            root.AddCommand(new GenerateClientCertificateCommand());
            root.AddCommand(new GenerateServerCertificateCommand());
            root.AddCommand(new RemoveVMCommand());
            root.AddCommand(new ShowConfigCommand());
            root.AddCommand(new AutoUpdateCommand());

            return new CommandLineBuilder(root);
        }
    }
}
