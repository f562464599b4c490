/*
 * Hyper-V appliance download and storage settings, bound from configuration and not part of
 * OptionsRoot.
 */
namespace Dalvitec.OPC.Configuration.Options;

public class HyperVOptions
{
    public const string OPTION_NAME = "HyperV";
        
    public string ApplianceDownloadUrl { get; set; } = string.Empty;
    public string ApplianceLocalFileName { get; set; } = string.Empty;
    public string ApplianceStoragePath { get; set; } = string.Empty;
}
