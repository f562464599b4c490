using System.CommandLine;
using System.CommandLine.Invocation;
using Dalvitec.OPC.GRPC;

namespace Dalvitec.OPC.ManagementCLI.Commands;

internal class GenerateClientCertificateCommand : Command
{
    public GenerateClientCertificateCommand() : base("generate-client-certificate",
        "Generate client certificates for client TLS auth with background service")
    {
        // No arguments or options
    }

    public new class Handler : BaseCommandHandler
    {
        /// <inheritdoc />
        public override Task<int> InvokeAsync(InvocationContext context)
        {
            // Writes to the same path under Program.AppDataPath that remove-vm loads as its client
            // certificate. Always returns 0.
            ServiceCertificate.GenerateClientCertificate(Path.Combine(Program.AppDataPath, "client.pfx"), true);

            return Task.FromResult(0);
        }
    }
}
