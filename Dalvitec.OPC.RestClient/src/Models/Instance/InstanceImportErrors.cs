/*
 * Per-field error lists from a rejected import start; StartImport appends every entry to the
 * logged message.
 */
namespace Dalvitec.OPC.RestClient.Models.Instance
{
    public class InstanceImportErrors
    {
        public string[] Instance_Id { get; set; }
        public string[] Custom_Https_Port { get; set; }
        public string[] Import_File_Type { get; set; }
        public string[] Import_Id { get; set; }
        public string[] Export_File { get; set; }
    }
}
