/*
 * Asks the local background service, over gRPC with client-certificate TLS, to delete the
 * appliance, passing the --files and --network flags through. No request is sent when the bound
 * appliance runtime type is UNKNOWN. The command returns 0 in both cases.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using Dalvitec.OPC.Configuration;
using Dalvitec.OPC.Configuration.Options;
using Dalvitec.OPC.GRPC;
using Grpc.Net.Client;
using Microsoft.Extensions.Options;
using ApplianceRuntimeType = Dalvitec.OPC.Configuration.ApplianceRuntimeType;

namespace Dalvitec.OPC.ManagementCLI.Commands;

/// <summary>
/// Command that will remove the VM, network and files
/// </summary>
public class RemoveVMCommand : Command
{
    public RemoveVMCommand() : base("remove-vm", "Remove the vm from the hypervisor")
    {
        // These option names match the Files and Network properties below, which receive their
        // values. Both default to false.
        AddOption(new Option<bool>("--files", "Include removal of all vm files after removing the vm from the hypervisor"));
        AddOption(new Option<bool>("--network", "Include removal of all networking components after removing the vm from the hypervisor"));
    }

    public new class Handler : BaseCommandHandler
    {
        private readonly ApplianceOptions applianceOptions;

        /// <summary>
        /// Constructor
        /// </summary>
        public Handler(
            IOptions<ApplianceOptions> applianceOptions
        )
        {
            // The options value is read once at construction and comes from the "Appliance"
            // configuration section bound in Program.
            this.applianceOptions = applianceOptions.Value;
        }

        public bool Files { get; set; }

        public bool Network { get; set; }

        /// <inheritdoc />
        public override Task<int> InvokeAsync(InvocationContext context)
        {
            if (applianceOptions.RuntimeType != ApplianceRuntimeType.UNKNOWN)
            {
                context.Console.WriteLine("Unregistering VM");
                var certificatePath = Path.Combine(Program.AppDataPath, "client.pfx");
                var serviceCertificatePath = Path.Combine(Program.AppDataPath, "service.pfx");
                // service.pfx is optional. Without it, the callback below accepts only
                // certificates that raise no policy errors.
                var serviceCertificate = File.Exists(serviceCertificatePath) ? new X509Certificate2(serviceCertificatePath) : null;

                // Create the client to the service
                var requestUrl = @"https://localhost:28443";
                // A certificate is accepted if it passes normal validation, or if its thumbprint
                // matches service.pfx (compared ignoring case). The match lets the locally
                // generated server certificate through even though it fails chain checks.
                var clientHandler = new HttpClientHandler
                {
                    ServerCertificateCustomValidationCallback = (HttpRequestMessage message, X509Certificate2? cert, X509Chain? chain, System.Net.Security.SslPolicyErrors sslPolicyErrors) =>
                        sslPolicyErrors == System.Net.Security.SslPolicyErrors.None
                        || (cert != null
                            && serviceCertificate != null
                            && string.Equals(cert.Thumbprint, serviceCertificate.Thumbprint, StringComparison.OrdinalIgnoreCase))
                };

                // client.pfx, written by generate-client-certificate, is presented to the service
                // for client authentication.
                clientHandler.ClientCertificates.Add(new X509Certificate2(certificatePath));

                var channelOptions = new GrpcChannelOptions
                {
                    HttpHandler = clientHandler
                };

                var applianceControl = new ApplianceControl.ApplianceControlClient(GrpcChannel.ForAddress(requestUrl, channelOptions));

                // This is a blocking unary call, and its reply is not read. A failed call throws
                // out of InvokeAsync instead of returning a non-zero code.
                applianceControl.DeleteAppliance(
                    new DeleteApplianceRequest
                    {
                        DeleteFiles = Files,
                        DeleteNetwork = Network
                    }
                );
            }

            return Task.FromResult(0);
        }
    }
}
