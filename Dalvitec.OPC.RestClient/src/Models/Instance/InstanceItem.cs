namespace Dalvitec.OPC.RestClient.Models.Instance
{
    /// <summary>
    /// Ports are ushort, so 0 to 65535 fits exactly and an unset port reads 0.
    /// </summary>
    public class InstanceItem
    {
        /// <summary>
        /// Instance help center URL
        /// </summary>
        public string Help_Centre { get; set; }

        /// <summary>
        /// Instance agent app URL
        /// </summary>
        public string Agent_App { get; set; }

        /// <summary>
        /// Http port number instance is currently using
        /// </summary>
        public ushort Http_Port { get; set; }

        /// <summary>
        /// Https port number instance is currently using
        /// </summary>
        public ushort Https_Port { get; set; }


    }
}
