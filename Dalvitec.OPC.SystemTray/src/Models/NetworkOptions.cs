/*
 * Network settings for the appliance, defaulting to host-only mode with every address empty. The
 * address strings carry XmlElement(IsNullable = false), so XmlSerializer omits an element whose
 * value is null instead of writing it as nil. ExistingInterfaceIndex may be null when no interface
 * is recorded.
 */
using System.Xml.Serialization;
using Dalvitec.OPC.Configuration;
using Dalvitec.OPC.SystemTray.Enums;

namespace Dalvitec.OPC.SystemTray.Models;

public class NetworkOptions
{
    public const string OPTION_NAME = "Network";

    public IPAllocationStrategy IPAllocationStrategy { get; set; }
    public uint? ExistingInterfaceIndex { get; set; }
    public Configuration.NetworkMode NetworkMode { get; set; } = Configuration.NetworkMode.HOST_ONLY;
    public string NetworkAddress { get; set; } = string.Empty;

    [XmlElement(IsNullable = false)]
    public string IpAddress { get; set; } = string.Empty;
    [XmlElement(IsNullable = false)]
    public string Subnet { get; set; } = string.Empty;
    [XmlElement(IsNullable = false)]
    public string Gateway { get; set; } = string.Empty;
    [XmlElement(IsNullable = false)]
    public string Dns1 { get; set; } = string.Empty;
    [XmlElement(IsNullable = false)]
    public string Dns2 { get; set; } = string.Empty;
}
