using Newtonsoft.Json;

namespace Dalvitec.OPC.RestClient.Models.Instance
{
    /// <summary>
    /// Status is free text, so unexpected values pass through unchecked.
    /// </summary>
    public class InstanceImportProgress
    {
        /// <summary>
        /// Status of the import (pending / success / failure)
        /// </summary>
        public string Status { get; set; }
    }
}
