/*
 * Gives each test run its own VirtualBox home folder, exported to this process through
 * VBOX_USER_HOME, and registers machines by adding Machine elements to VirtualBox.xml there.
 * Machine reads one of those elements back by name.
 */
using System.Xml.Linq;

namespace Dalvitec.Tests;

/// <summary>
/// Points the VirtualBox stand-in at a folder of this test run and registers machines in its
/// VirtualBox.xml, as a user trying the service does by hand.
/// </summary>
public static class VirtualBoxHost
{
    private static readonly object gate = new();

    public static readonly string HomePath = Path.Combine(Path.GetTempPath(), "dalvitec-vbox-" + Guid.NewGuid());

    static VirtualBoxHost()
    {
        Directory.CreateDirectory(HomePath);
        Environment.SetEnvironmentVariable("VBOX_USER_HOME", HomePath);
    }

    public static string File => Path.Combine(HomePath, "VirtualBox.xml");

    /// <summary>
    /// Empty on purpose: calling it forces the static constructor to run, which creates the folder
    /// and sets the variable.
    /// </summary>
    public static void Ensure() { }

    public static string RegisterMachine(string state = "MachineState_PoweredOff", string guestIP = "127.0.0.1", bool controller = false, string? name = null)
    {
        name ??= "vm-" + Guid.NewGuid().ToString("N")[..8];
        // The lock serializes the load, add and save steps, so parallel registrations do not
        // overwrite each other.
        lock (gate)
        {
            var document = System.IO.File.Exists(File) ? XDocument.Load(File) : new XDocument(new XElement("VirtualBox"));
            // When controller is false, the null child is ignored by XElement, so no storage
            // controller is written.
            document.Root!.Add(new XElement("Machine", new XAttribute("name", name), new XAttribute("state", state),
                new XAttribute("guestIP", guestIP),
                controller ? new XElement("StorageController", new XAttribute("name", "SATA"),
                    new XAttribute("bus", "StorageBus_SATA"), new XAttribute("ports", 1), new XAttribute("devices", 1)) : null));
            document.Save(File);
        }
        return name;
    }

    public static XElement? Machine(string name) =>
        XDocument.Load(File).Root!.Elements("Machine").FirstOrDefault(m => (string?)m.Attribute("name") == name);
}
