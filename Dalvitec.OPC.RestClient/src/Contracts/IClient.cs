/*
 * Contract that consumers use for the controller REST client. GetCombinedStatus is the only
 * asynchronous member, and ImportInstance returns the concrete InstanceImport, so callers still
 * depend on that class.
 */
using Dalvitec.OPC.RestClient.Models.Controller;
using Dalvitec.OPC.RestClient.Models.Instance;
using System.Threading;
using System.Threading.Tasks;

namespace Dalvitec.OPC.RestClient.Contracts
{
    public interface IClient
    {
        public string GenerateSessionUrl();

        public string GenerateImportId();

        public string GetImportStatus(string jobId);

        public bool GetReadyStatus(CancellationToken? cancellationToken = null);

        public ControllerStatus GetStatus();

        public InstanceList GetInstances();

        public Task<ControllerCombinedStatus> GetCombinedStatus();

        public InstanceImport ImportInstance(string importId, string instanceId, string filePath);
    }
}
