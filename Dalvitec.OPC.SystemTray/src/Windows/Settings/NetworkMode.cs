/*
 * Pairs a Configuration.NetworkMode value with a display name; both properties stay settable.
 */
namespace Dalvitec.OPC.SystemTray.Windows.Settings;
public class NetworkMode
{
    public NetworkMode(Configuration.NetworkMode id, string name)
    {
        Id = id;
        Name = name;
    }
    public Configuration.NetworkMode Id { get; set; }
    public string Name { get; set; }
}
