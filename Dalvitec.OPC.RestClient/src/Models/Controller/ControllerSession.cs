/*
 * Session reply; GenerateSessionUrl reads only Url.
 */
namespace Dalvitec.OPC.RestClient.Models.Controller
{
    public class ControllerSession
    {
        public string Token { get; set; }
        public string Url { get; set; }
    }
}
