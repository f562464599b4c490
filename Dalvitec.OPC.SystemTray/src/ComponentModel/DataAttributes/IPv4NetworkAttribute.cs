using System.Buffers.Binary;
using System.ComponentModel.DataAnnotations;
using System.Net;
using Dalvitec.OPC.Host.Networking;

namespace Dalvitec.OPC.SystemTray.ComponentModel.DataAttributes;

/// <summary>
/// Address ranges a network may be required to lie in.
/// </summary>
[Flags]
public enum IPv4Range
{
    /// <summary>
    /// The private ranges 10.0.0.0/8, 172.16.0.0/12 and 192.168.0.0/16.
    /// </summary>
    PRIVATE = 1
}

/// <summary>
/// An IPv4 network address: with the subnet mask of the named property it must be the network's
/// own address, lie in the given ranges and, when asked, clash with no route of this host except
/// on the interfaces the named property lists. An empty value passes.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class IPv4NetworkAttribute : ValidationAttribute
{
    private static readonly (uint Network, uint Mask)[] PRIVATE_RANGES =
    {
        (0x0A000000, 0xFF000000),
        (0xAC100000, 0xFFF00000),
        (0xC0A80000, 0xFFFF0000),
    };

    public string? SubnetMaskPropertyName { get; set; }

    public IPv4Range Ranges { get; set; }

    public bool CheckHostRoutingTable { get; set; }

    public string? IgnoreInterfaceIndexPropertyName { get; set; }

    private static uint ToUInt32(IPAddress address) => BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes());

    private static object? PropertyValue(ValidationContext context, string? propertyName) =>
        propertyName == null ? null : context.ObjectType.GetProperty(propertyName)?.GetValue(context.ObjectInstance);

    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (string.IsNullOrEmpty(value as string))
        {
            return ValidationResult.Success;
        }

        var network = IPv4AddressAttribute.Parse((string)value!);
        var maskText = PropertyValue(validationContext, SubnetMaskPropertyName) as string ?? "255.255.255.255";
        if (network == null || !IPv4SubnetMaskAttribute.IsMask(maskText))
        {
            return new ValidationResult("A valid IPv4 network address is required");
        }

        var mask = IPAddress.Parse(maskText);
        var networkBits = ToUInt32(network);
        var maskBits = ToUInt32(mask);
        if ((networkBits & maskBits) != networkBits)
        {
            return new ValidationResult("The address is not the network address of its subnet");
        }

        if (Ranges.HasFlag(IPv4Range.PRIVATE)
            && !PRIVATE_RANGES.Any(range => (networkBits & range.Mask) == range.Network && maskBits >= range.Mask))
        {
            return new ValidationResult("The network must lie in a private address range");
        }

        if (CheckHostRoutingTable)
        {
            var ignored = PropertyValue(validationContext, IgnoreInterfaceIndexPropertyName) as List<uint> ?? new List<uint>();
            if (RoutingTable.Read().HasNetworkOverlap(network, mask, ignored))
            {
                return new ValidationResult("The network overlaps a network this computer already uses");
            }
        }

        return ValidationResult.Success;
    }
}
