/*
 * Creates a Client for a host and secret; the secret becomes its bearer token.
 */
using Dalvitec.OPC.RestClient.Contracts;

namespace Dalvitec.OPC.RestClient
{
    public class ClientFactory : IClientFactory
    {
        public IClient Create(string ipAddress, string secret)
        {
            return new Client(ipAddress, secret);
        }
    }
}
