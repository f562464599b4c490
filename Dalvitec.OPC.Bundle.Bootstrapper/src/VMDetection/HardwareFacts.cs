using System.Management;
using Microsoft.Win32;

namespace Dalvitec.OPC.Bundle.Bootstrapper.VMDetection;

/// <summary>
/// What Windows reports of the computer's maker and firmware (WMI and the registry's BIOS key),
/// from which hypervisors can be recognised. A fact that can't be read is empty.
/// </summary>
public class HardwareFacts
{
    public string Manufacturer { get; init; } = string.Empty;
    public string Model { get; init; } = string.Empty;
    public string BiosVendor { get; init; } = string.Empty;
    public string BiosVersion { get; init; } = string.Empty;
    public string SystemProductName { get; init; } = string.Empty;

    public static HardwareFacts Read()
    {
        using var bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
        return new HardwareFacts
        {
            Manufacturer = Wmi("Win32_ComputerSystem", "Manufacturer"),
            Model = Wmi("Win32_ComputerSystem", "Model"),
            BiosVendor = Wmi("Win32_BIOS", "Manufacturer"),
            BiosVersion = Wmi("Win32_BIOS", "SMBIOSBIOSVersion"),
            SystemProductName = bios?.GetValue("SystemProductName") as string ?? string.Empty,
        };
    }

    private static string Wmi(string wmiClass, string property)
    {
        using var searcher = new ManagementObjectSearcher("root\\CIMV2", $"SELECT {property} FROM {wmiClass}");
        foreach (var item in searcher.Get())
        {
            return item[property]?.ToString() ?? string.Empty;
        }
        return string.Empty;
    }
}
