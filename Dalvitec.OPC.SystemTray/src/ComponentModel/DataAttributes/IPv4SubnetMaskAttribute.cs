using System.Buffers.Binary;
using System.ComponentModel.DataAnnotations;

namespace Dalvitec.OPC.SystemTray.ComponentModel.DataAttributes;

/// <summary>
/// An IPv4 subnet mask: leading one bits then zeros, such as 255.255.255.0; an empty value passes.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class IPv4SubnetMaskAttribute : ValidationAttribute
{
    public IPv4SubnetMaskAttribute() : base("A valid IPv4 subnet mask is required") { }

    internal static bool IsMask(string? value)
    {
        var address = IPv4AddressAttribute.Parse(value);
        if (address == null)
        {
            return false;
        }

        var bits = BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes());
        // Inverted, a mask is a run of low one bits, so adding one makes a power of two.
        var inverted = ~bits;
        return (inverted & (inverted + 1)) == 0;
    }

    public override bool IsValid(object? value)
    {
        return string.IsNullOrEmpty(value as string) || IsMask((string)value!);
    }
}
