/*
 * Appliance settings, bound from the Appliance section and written to XML inside OptionsRoot.
 */
namespace Dalvitec.OPC.Configuration.Options;

public class ApplianceOptions
{
    public const string OPTION_NAME = "Appliance";

    public string VMPath { get; set; } = string.Empty;
    public string UserDataPath { get; set; } = string.Empty;
    public ApplianceRuntimeType RuntimeType { get; set; }
    public string Name { get; set; } = "Dalvitec";
    public string Secret { get; set; } = string.Empty;

    /// <summary>
    /// Copies all five properties; since they are strings and an enum, later edits to the copy
    /// leave the original unchanged.
    /// </summary>
    public ApplianceOptions Clone()
    {
        return new ApplianceOptions
        {
            RuntimeType = RuntimeType,
            VMPath = VMPath,
            UserDataPath = UserDataPath,
            Name = Name,
            Secret = Secret
        };
    }
}
