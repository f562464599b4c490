using System;

namespace Dalvitec.OPC.Appliance
{
    /// <summary>
    /// Download and storage settings for one appliance runtime; every value defaults to empty
    /// rather than null.
    /// </summary>
    public class ApplianceRuntimeConfiguration
    {
        /// <summary>
        /// Remote URL
        /// </summary>
        public string DownloadUrl { get; set; } = String.Empty;

        /// <summary>
        /// Local filename
        /// </summary>
        public string LocalFileName { get; set; } = String.Empty;

        /// <summary>
        /// Path where runtime should be stored
        /// </summary>
        public string StoragePath { get; set; } = string.Empty;
    }
}
