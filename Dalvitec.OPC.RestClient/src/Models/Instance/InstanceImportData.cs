namespace Dalvitec.OPC.RestClient.Models.Instance
{
    /// <summary>
    /// Use_Custom_Https_Port is a string, not a bool, so null and the raw text both pass through
    /// unchanged.
    /// </summary>
    public class InstanceImportData
    {
        public string Instance_Id { get; set; }

        /**
         * @var string|null boolean string for uploaded custom https port
         */
        public string Use_Custom_Https_Port { get; set; }

        /**
         * @var string export|branding|support type of the uploaded import file
         */
        public string Import_File_Type { get; set; }

        /**
         * @var string uuid for uploaded file
         */
        public string Import_Id { get; set; }

        /**
         * @var string filename for uploaded file
         */
        public string Export_File { get; set; }
    }
}
