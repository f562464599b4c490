/*
 * Reply that carries the id GenerateImportId returns.
 */
using Newtonsoft.Json;

namespace Dalvitec.OPC.RestClient.Models.Instance
{
    public class InstanceImportUID
    {
        public string Import_Id { get; set; }
    }
}
