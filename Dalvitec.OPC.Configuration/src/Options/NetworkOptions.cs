/*
 * Network settings for the appliance, bound from the Network section and written to XML inside
 * OptionsRoot. Clone returns a copy holding all eight values.
 */
using System.Xml.Serialization;

namespace Dalvitec.OPC.Configuration.Options;

public class NetworkOptions
{
    public const string OPTION_NAME = "Network";

    /// <summary>
    /// Defaults to BRIDGED rather than the UNKNOWN zero value, while IPAllocationStrategy below
    /// defaults to DHCP.
    /// </summary>
    public NetworkMode NetworkMode { get; set; } = NetworkMode.BRIDGED;
    public IPAllocationStrategy IPAllocationStrategy { get; set; }
    public string NetworkAddress { get; set; } = string.Empty;

    /// <summary>
    /// With IsNullable set to false, a null value is left out of the XML instead of being written
    /// as a nil element.
    /// </summary>
    [XmlElement(IsNullable = false)]
    public string IPAddress { get; set; } = string.Empty;

    [XmlElement(IsNullable = false)]
    public string Subnet { get; set; } = string.Empty;

    [XmlElement(IsNullable = false)]
    public string Gateway { get; set; } = string.Empty;

    [XmlElement(IsNullable = false)]
    public string DNS1 { get; set; } = string.Empty;

    [XmlElement(IsNullable = false)]
    public string DNS2 { get; set; } = string.Empty;

    public NetworkOptions Clone()
    {
        return new NetworkOptions
        {
            NetworkMode = NetworkMode,
            IPAllocationStrategy = IPAllocationStrategy,
            NetworkAddress = NetworkAddress,
            IPAddress = IPAddress,
            Subnet = Subnet,
            Gateway = Gateway,
            DNS1 = DNS1,
            DNS2 = DNS2
        };
    }
}
