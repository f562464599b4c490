/*
 * XML root that groups the application, appliance and network settings for serialization; Hyper-V
 * and VirtualBox settings are left out.
 */
using System.Xml.Serialization;
using Dalvitec.OPC.Configuration.Options;

namespace Dalvitec.OPC.Configuration;

[XmlRoot(Namespace = "")]
public class OptionsRoot
{
    /// <summary>
    /// XmlSerializer uses this constructor, so sections missing from a file keep these fresh
    /// defaults instead of being null.
    /// </summary>
    public OptionsRoot()
    {
        Application = new ApplicationOptions();
        Appliance = new ApplianceOptions();
        Network = new NetworkOptions();
    }

    /// <summary>
    /// Keeps the given instances as they are; pass Clone() results if they must not be shared.
    /// </summary>
    public OptionsRoot(ApplicationOptions application, 
        ApplianceOptions appliance, 
        NetworkOptions network)
    {
        Application = application;
        Appliance = appliance;
        Network = network;
    }


    [XmlElement("Application")]
    public ApplicationOptions Application { get; set; }

    [XmlElement("Appliance")]
    public ApplianceOptions Appliance { get; set; }

    [XmlElement("Network")]
    public NetworkOptions Network { get; set; }
}
