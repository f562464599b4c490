/*
 * Appliance settings under the Appliance option name, including a secret and a name with a fixed
 * default.
 */
using Dalvitec.OPC.Configuration;

namespace Dalvitec.OPC.SystemTray.Models;

public class ApplianceOptions
{
    public const string OPTION_NAME = "Appliance";

    public ApplianceRuntimeType RuntimeType { get; set; }
    public bool IsRuntimeInstalled { get; set; }
    public string Secret { get; set; }
    public string Name { get; set; } = "Dalvitec";
}
