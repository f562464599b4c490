/*
 * Application-level settings, of which only InitialSetupCompleted is written to XML.
 */
using System.Xml.Serialization;

namespace Dalvitec.OPC.Configuration.Options;

public class ApplicationOptions
{
    public const string OPTION_NAME = "Application";
        
    public bool InitialSetupCompleted { get; set; }

    /// <summary>
    /// Left out of the XML, and Clone leaves it empty in the copy.
    /// </summary>
    [XmlIgnore]
    public string CommonAppDataStoragePath { get; set; } = string.Empty;

    public ApplicationOptions Clone()
    {
        return new ApplicationOptions
        {
            InitialSetupCompleted = InitialSetupCompleted
        };
    }
}
