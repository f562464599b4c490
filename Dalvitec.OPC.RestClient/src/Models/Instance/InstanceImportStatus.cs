/*
 * Reply to the import start request. Job_Id drives polling, while Message and Errors explain a
 * failure.
 */
using Newtonsoft.Json;

namespace Dalvitec.OPC.RestClient.Models.Instance
{
    public class InstanceImportStatus
    {
        public string Instance_Id { get; set; }
        public string Job_Id { get; set; }
        public string Message { get; set; }
        public InstanceImportErrors Errors { get; set; }
    }

}
