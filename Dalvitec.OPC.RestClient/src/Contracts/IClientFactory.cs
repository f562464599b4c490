/*
 * Lets callers build an IClient for each host and secret at run time.
 */
namespace Dalvitec.OPC.RestClient.Contracts
{
    public interface IClientFactory
    {
        public IClient Create(string ipAddress, string secret);
    }
}
