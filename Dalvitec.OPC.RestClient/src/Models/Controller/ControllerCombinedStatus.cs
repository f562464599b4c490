/*
 * Reply read by GetCombinedStatus. Instances starts as an empty dictionary, so it stays empty when
 * the reply leaves the field out.
 */
using Dalvitec.OPC.RestClient.Models.Instance;
using System.Collections.Generic;

namespace Dalvitec.OPC.RestClient.Models.Controller
{
    public class ControllerCombinedStatus
    {
        public string Status { get; set; }
        public int ProblemCount { get; set; }
        public IDictionary<string, InstanceItem> Instances { get; set; } = new Dictionary<string, InstanceItem>();
    }
}
