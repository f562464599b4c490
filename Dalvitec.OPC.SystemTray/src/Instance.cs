/*
 * Holds one appliance instance's name and its help centre and agent app links, built from each
 * stream response and read-only afterwards.
 */
namespace Dalvitec.OPC.SystemTray
{
    public class Instance
    {
        public Instance(string name, string helpCenterUrl, string agentAppUrl)
        {
            Name = name;
            HelpCenterURL = helpCenterUrl;
            AgentAppURL = agentAppUrl;
        }

        public string Name { get; }
        public string HelpCenterURL { get; }
        public string AgentAppURL { get; }
    }
}
