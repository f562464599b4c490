using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Net.Sockets;

namespace Dalvitec.OPC.SystemTray.ComponentModel.DataAttributes;

/// <summary>
/// A dotted IPv4 address such as 192.168.1.10; an empty value passes (RequiredIf decides that).
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class IPv4AddressAttribute : ValidationAttribute
{
    public IPv4AddressAttribute() : base("A valid IPv4 address is required") { }

    /// <summary>
    /// Four dotted parts only, so shorthand such as "10.1" that IPAddress.TryParse accepts fails.
    /// </summary>
    internal static IPAddress? Parse(string? value)
    {
        return value?.Split('.').Length == 4
            && IPAddress.TryParse(value, out var address)
            && address.AddressFamily == AddressFamily.InterNetwork ? address : null;
    }

    public override bool IsValid(object? value)
    {
        return string.IsNullOrEmpty(value as string) || Parse((string)value!) != null;
    }
}
