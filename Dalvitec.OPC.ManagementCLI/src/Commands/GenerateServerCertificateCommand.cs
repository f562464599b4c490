using System.CommandLine;
using System.CommandLine.Invocation;
using Dalvitec.OPC.GRPC;

namespace Dalvitec.OPC.ManagementCLI.Commands;

internal class GenerateServerCertificateCommand : Command
{
    public GenerateServerCertificateCommand() : base("generate-server-certificate", "Generate server certificates for server TLS with background service")
    {
        // No arguments or options
    }

    public new class Handler : BaseCommandHandler
    {
        /// <inheritdoc />
        public override Task<int> InvokeAsync(InvocationContext context)
        {
            // Writes to the same path under Program.AppDataPath that remove-vm uses to pin the local
            // service certificate. Always returns 0.
            ServiceCertificate.GenerateServerCertificate(Path.Combine(Program.AppDataPath, "service.pfx"), true);

            return Task.FromResult(0);
        }
    }
}
