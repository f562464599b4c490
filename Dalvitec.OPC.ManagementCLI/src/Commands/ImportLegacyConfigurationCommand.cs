/*
 * Converts the appSettings section of a legacy executable configuration file into a new
 * OptionsRoot and saves it through the injected writer. The constructor registers a file argument
 * whose validator rejects directories and missing paths before the handler runs. The handler then
 * maps the hypervisor name to a runtime type and VM path, and copies the name, secret and IP
 * address verbatim. It fixes bridged networking with a static address and marks the initial setup
 * as done. On success it always returns 0.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;
using System.Configuration;
using Dalvitec.OPC.Configuration;
using Dalvitec.OPC.Configuration.Contracts;

namespace Dalvitec.OPC.ManagementCLI.Commands;

/// <summary>
/// The command that converts legacy configuration into the new configuration
/// format.
/// </summary>
internal class ImportLegacyConfigurationCommand : Command
{
    public ImportLegacyConfigurationCommand() : base("import-legacy-config", "Import the settings from a legacy configuration file")
    {
        var fileArgument = new Argument<string>("file", "Path to the legacy configuration file to import");
        // The validator runs during parsing, so a bad path is reported as a parse error and
        // InvokeAsync never runs.
        fileArgument.AddValidator(result =>
        {
            var filePath = result.GetValueForArgument(fileArgument);

            if (Directory.Exists(filePath))
            {
                result.ErrorMessage = $"\"{filePath}\" is a directory";
            }
            else if (!File.Exists(filePath))
            {
                result.ErrorMessage = $"File at path \"{filePath}\" does not exist";
            }
        });
        AddArgument(fileArgument);
    }

    public new class Handler : BaseCommandHandler
    {
        /// <summary>
        /// This property matches the argument's name "file" and receives the validated path from
        /// it.
        /// </summary>
        public string File { get; set; } = string.Empty;

        /// <summary>
        /// This is the singleton Program registers, so Write goes to configuration.xml under
        /// AppDataPath.
        /// </summary>
        private readonly IObjectFileWriter<OptionsRoot> configurationFileWriter;

        public Handler(
            IObjectFileWriter<OptionsRoot> configurationFileWriter
        )
        {
            this.configurationFileWriter = configurationFileWriter;
        }

        /// <inheritdoc />
        public override Task<int> InvokeAsync(InvocationContext context)
        {
            var map = new ExeConfigurationFileMap
            {
                ExeConfigFilename = File,
            };

            // ConfigurationUserLevel.None opens only the mapped file itself, with no per-user
            // configuration layered on top.
            var legacyConfigFile = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);

            var legacySettings = legacyConfigFile.AppSettings.Settings;

            // Convert legacy configuration format to new format and save it
            var config = new OptionsRoot();

            // Default
            config.Application.InitialSetupCompleted = true;


            // Matching ignores case. "Hyper-V", "hyperv" and "HYPERV" all map to HYPERV. Any other
            // value leaves the RuntimeType that a new OptionsRoot starts with.
            switch (legacySettings["Hypervisor"].Value.ToLower())
            {
                case "hyperv":
                case "hyper-v":
                    config.Appliance.RuntimeType = ApplianceRuntimeType.HYPERV;
                    break;

                case "virtualbox":
                    config.Appliance.RuntimeType = ApplianceRuntimeType.VIRTUALBOX;
                    break;
            }

            // VMPath is set only for the two recognised runtime types; otherwise it keeps its
            // default.
            switch (config.Appliance.RuntimeType)
            {
                case ApplianceRuntimeType.HYPERV:
                    config.Appliance.VMPath = @"C:\Dalvitec On-Premise\dalvitec-hyperv";
                    break;

                case ApplianceRuntimeType.VIRTUALBOX:
                    config.Appliance.VMPath = @"C:\Dalvitec On-Premise\dalvitec-virtualbox";
                    break;
            }

            config.Appliance.Name = legacySettings["VM Name"].Value;
            config.Appliance.Secret = legacySettings["Authentication Token"].Value;
            // Whatever the legacy file says, networking is set to bridged mode with the statically
            // allocated address read on the next line.
            config.Network.NetworkMode = NetworkMode.BRIDGED;
            config.Network.IPAllocationStrategy = IPAllocationStrategy.STATIC;
            config.Network.IPAddress = legacySettings["VM Ip Address"].Value;

            configurationFileWriter.Write(config);

            return Task.FromResult(0);
        }
    }
}
