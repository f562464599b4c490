/*
 * VirtualBox appliance download and storage settings, bound from configuration and not part of
 * OptionsRoot.
 */
namespace Dalvitec.OPC.Configuration.Options;

public class VirtualBoxOptions
{
    public const string OPTION_NAME = "VirtualBox";

    public string ApplianceDownloadUrl { get; set; } = string.Empty;
    public string ApplianceLocalFileName { get; set; } = string.Empty;
    public string ApplianceStoragePath { get; set; } = string.Empty;
}
