/*
 * Prints one named configuration value from the injected appliance options. The handler matches
 * the command's single string argument against a private list of known names and exits with 1 for
 * an unknown name, otherwise 0.
 */
using Dalvitec.OPC.Configuration.Options;
using Microsoft.Extensions.Options;
using System.CommandLine;
using System.CommandLine.Invocation;

namespace Dalvitec.OPC.ManagementCLI.Commands
{
    internal class ShowConfigCommand : Command
    {
        public ShowConfigCommand() : base("show-config", "Show a configuration item")
        {
            AddArgument(new Argument<string>("option"));
        }

        private enum ConfigOptionNames
        {
            ApplianceRuntime
        }

        public new class Handler : BaseCommandHandler
        {
            private readonly ApplianceOptions applianceOptions;

            public string Option { get; set; } = string.Empty;

            public Handler(IOptions<ApplianceOptions> applianceOptions)
            {
                // Options are read once here, so the handler prints the values resolved at
                // construction.
                this.applianceOptions = applianceOptions.Value;
            }

            public override Task<int> InvokeAsync(InvocationContext context)
            {
                // Matching ignores case, so "applianceruntime" and "ApplianceRuntime" both select
                // the same entry.
                if (!Enum.TryParse(Option, ignoreCase: true, out ConfigOptionNames option))
                {
                    context.Console.WriteLine("The config option is invalid");
                    return Task.FromResult(1);
                }

                switch (option)
                {
                    case ConfigOptionNames.ApplianceRuntime:
                        // Prints the enum member name of the runtime type.
                        context.Console.WriteLine(this.applianceOptions.RuntimeType.ToString());
                        break;
                }

                return Task.FromResult(0);
            }
        }
    }
}
