/*
 * Reply read by GetStatus using camel-case names.
 */
namespace Dalvitec.OPC.RestClient.Models.Controller
{
    public class ControllerStatus
    {
        public string Status { get; set; }
        public int ProblemCount { get; set; }
    }

}
