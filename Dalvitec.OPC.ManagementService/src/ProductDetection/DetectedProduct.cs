using System.IO.Compression;
using Dalvitec.OPC.Shell.Contracts;

namespace Dalvitec.OPC.ManagementService.ProductDetection;

/// <summary>
/// A previous Dalvitec version (v5) installed on this machine, found by ProductScanner.
/// </summary>
public class DetectedProduct
{
    public record PreMigrationIssue(string Message, bool Required);

    private readonly IPowerShell powerShell;

    public DetectedProduct(string installPath, int buildNumber, IPowerShell powerShell)
    {
        InstallPath = installPath;
        BuildNumber = buildNumber;
        this.powerShell = powerShell;

        // A migration backs up the installed folder, so it must still be there.
        if (!Directory.Exists(installPath))
        {
            PreMigrationIssues.Add(new PreMigrationIssue($"The installation folder {installPath} of the previous version was not found.", true));
        }
    }

    public string InstallPath { get; }

    public int BuildNumber { get; }

    public List<PreMigrationIssue> PreMigrationIssues { get; } = new();

    /// <summary>
    /// Saves the installed folder as a zip archive at the path, the export that the appliance
    /// imports.
    /// </summary>
    public void Backup(string path)
    {
        File.Delete(path);
        ZipFile.CreateFromDirectory(InstallPath, path);
    }

    /// <summary>
    /// Stops the Windows services that run from the installed folder and disables their start.
    /// </summary>
    public void Disable()
    {
        powerShell.Execute(
            $"Get-CimInstance Win32_Service | Where-Object {{ $_.PathName -like {powerShell.Escape("*" + InstallPath + "*")} }} | " +
            "ForEach-Object { Stop-Service -Name $_.Name -Force; Set-Service -Name $_.Name -StartupType Disabled }");
    }
}
