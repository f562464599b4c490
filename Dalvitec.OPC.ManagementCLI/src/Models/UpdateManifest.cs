/*
 * Holds the version, installer address and SHA-256 digest that the auto-update command reads.
 */
namespace Dalvitec.OPC.ManagementCLI.Models;

public class UpdateManifest
{
    public string Version { get; set; } = string.Empty;

    public string Url { get; set; } = string.Empty;

    public string Sha256 { get; set; } = string.Empty;
}
