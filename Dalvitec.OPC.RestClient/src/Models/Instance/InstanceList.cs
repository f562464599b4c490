/*
 * Reply read by GetInstances; Instances is empty when the reply leaves it out.
 */
using System.Collections.Generic;

namespace Dalvitec.OPC.RestClient.Models.Instance
{
    public class InstanceList
    {
        public IDictionary<string, InstanceItem> Instances { get; set; } = new Dictionary<string, InstanceItem>();
    }
}
