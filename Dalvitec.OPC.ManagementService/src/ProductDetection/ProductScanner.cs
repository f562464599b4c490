using Dalvitec.OPC.ManagementService.ProductDetection.Contracts;
using Dalvitec.OPC.Registry.Contracts;
using Dalvitec.OPC.Shell.Contracts;

namespace Dalvitec.OPC.ManagementService.ProductDetection;

/// <summary>
/// Finds Dalvitec v5 by its registry key, as the bootstrapper does: "Install Path" and "Version"
/// under HKLM\SOFTWARE\Dalvitec\Dalvitec. Returns null when it is not installed.
/// </summary>
public class ProductScanner : IProductScanner
{
    private const string PRODUCT_KEY = @"SOFTWARE\Dalvitec\Dalvitec";

    private readonly IRegistryAccessor registry;
    private readonly IPowerShell powerShell;

    public ProductScanner(IRegistryAccessor registry, IPowerShell powerShell)
    {
        this.registry = registry;
        this.powerShell = powerShell;
    }

    public DetectedProduct Scan()
    {
        // The root key itself is not disposed: that would close it for every later reader.
        using var key = registry.LocalMachine.OpenSubKey(PRODUCT_KEY);
        if (key?.GetValue("Install Path") is not string installPath)
        {
            return null;
        }

        // The build number is the third part of the version, for example 5.0.53496.
        var buildNumber = Version.TryParse(key.GetValue("Version") as string, out var version) ? version.Build : 0;
        return new DetectedProduct(installPath, buildNumber, powerShell);
    }
}
