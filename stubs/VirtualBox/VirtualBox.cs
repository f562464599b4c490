// STAND-IN for VirtualBox's COM API (the interop types of VirtualBox's type library), which needs
// VirtualBox installed on Windows. It models the host plainly: machines (state, network adapter,
// storage controllers, attached media, guest IP) and NAT networks (settings, port-forward rules)
// are kept in VirtualBox.xml under VBOX_USER_HOME (default ~/.config/VirtualBox), so a trial can
// register a machine by hand:
//   <VirtualBox><Machine name="Dalvitec" state="MachineState_PoweredOff" guestIP="127.0.0.1" /></VirtualBox>
// No VM runs: launching sets Running, power down and the power button set PoweredOff.
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace VirtualBox;

public enum MachineState
{
    MachineState_Null, MachineState_PoweredOff, MachineState_Saved, MachineState_Aborted,
    MachineState_Running, MachineState_Paused, MachineState_Stuck, MachineState_Starting,
    MachineState_Stopping, MachineState_Saving, MachineState_Restoring
}

public enum SessionState { SessionState_Null, SessionState_Unlocked, SessionState_Locked }
public enum LockType { LockType_Null, LockType_Shared, LockType_Write }
public enum CleanupMode { CleanupMode_UnregisterOnly, CleanupMode_DetachAllReturnNone, CleanupMode_Full }
public enum NetworkAttachmentType { NetworkAttachmentType_Null, NetworkAttachmentType_Bridged, NetworkAttachmentType_NATNetwork }
public enum DeviceType { DeviceType_Null, DeviceType_DVD, DeviceType_HardDisk }
public enum AccessMode { AccessMode_ReadOnly, AccessMode_ReadWrite }
public enum StorageBus { StorageBus_Null, StorageBus_IDE, StorageBus_SATA }
public enum NATProtocol { NATProtocol_UDP, NATProtocol_TCP }
public enum ImportOptions { ImportOptions_KeepAllMACs, ImportOptions_KeepNATMACs }
public enum VirtualSystemDescriptionType { VirtualSystemDescriptionType_Name, VirtualSystemDescriptionType_BaseFolder }

public interface IVirtualBoxErrorInfo
{
    string Component { get; }
    string Text { get; }
}

public interface IProgress
{
    int ResultCode { get; }
    IVirtualBoxErrorInfo ErrorInfo { get; }
    void WaitForCompletion(int timeout);
}

public interface IMedium
{
    DeviceType DeviceType { get; }
    string Location { get; }
}

public interface IMediumAttachment
{
    int Port { get; }
    int Device { get; }
    IMedium Medium { get; }
}

public interface IStorageController
{
    string Name { get; }
    StorageBus Bus { get; }
    uint MaxPortCount { get; }
    uint MaxDevicesPerPortCount { get; }
}

public interface INetworkAdapter
{
    NetworkAttachmentType AttachmentType { get; set; }
    string BridgedInterface { get; set; }
    string NATNetwork { get; set; }
}

public interface IConsole
{
    IProgress PowerDown();
    void PowerButton();
    void Reset();
}

public interface IMachine
{
    MachineState State { get; }
    Array StorageControllers { get; }
    void LockMachine(Session session, LockType lockType);
    IProgress LaunchVMProcess(Session session, string name, Array environmentChanges);
    string GetGuestPropertyValue(string property);
    INetworkAdapter GetNetworkAdapter(uint slot);
    Array GetMediumAttachmentsOfController(string name);
    void AttachDevice(string name, int controllerPort, int device, DeviceType type, IMedium medium);
    void DetachDevice(string name, int controllerPort, int device);
    void SaveSettings();
    Array Unregister(CleanupMode cleanupMode);
    IProgress DeleteConfig(Array media);
}

public interface ISession
{
    SessionState State { get; }
    IMachine Machine { get; }
    IConsole Console { get; }
    void UnlockMachine();
}

public interface Session : ISession { }

public class SessionClass : Session
{
    private Machine? machine;

    public SessionState State => machine is null ? SessionState.SessionState_Unlocked : SessionState.SessionState_Locked;
    public IMachine Machine => machine ?? throw Host.Error(Host.VBOX_E_INVALID_OBJECT_STATE, "The session is not locked");
    public IConsole Console => machine ?? throw Host.Error(Host.VBOX_E_INVALID_OBJECT_STATE, "The session is not locked");

    internal void Lock(Machine lockedMachine)
    {
        if (machine is not null)
            throw Host.Error(Host.VBOX_E_INVALID_OBJECT_STATE, "The session is already locked");
        machine = lockedMachine;
    }

    public void UnlockMachine() => machine = null;
}

public interface INATNetwork
{
    string NetworkName { get; }
    string Network { get; set; }
    int IPv6Enabled { get; set; }
    int Enabled { get; set; }
    int NeedDhcpServer { get; set; }
    Array PortForwardRules4 { get; }
    Array PortForwardRules6 { get; }
    void AddPortForwardRule(int isIpv6, string ruleName, NATProtocol proto, string hostIP, ushort hostPort, string guestIP, ushort guestPort);
    void RemovePortForwardRule(int isIpv6, string ruleName);
    void Start();
    void Stop();
}

public interface IVirtualSystemDescription
{
    void GetDescription(out Array types, out Array refs, out Array ovfValues, out Array vboxValues, out Array extraConfigValues);
    void SetFinalValues(int[] enabled, Array vboxValues, Array extraConfigValues);
    void AddDescription(VirtualSystemDescriptionType type, string vboxValue, string extraConfigValue);
}

public interface IAppliance
{
    Array VirtualSystemDescriptions { get; }
    IProgress Read(string file);
    void Interpret();
    IProgress ImportMachines(ImportOptions[] options);
}

public interface IVirtualBox
{
    Array NATNetworks { get; }
    IMachine FindMachine(string nameOrId);
    IAppliance CreateAppliance();
    INATNetwork CreateNATNetwork(string networkName);
    void RemoveNATNetwork(INATNetwork network);
    IMedium OpenMedium(string location, DeviceType deviceType, AccessMode accessMode, int forceNewUuid);
}

public interface VirtualBox : IVirtualBox { }

public class VirtualBoxClass : VirtualBox
{
    public Array NATNetworks => Host.Read(root => root.Elements("NATNetwork")
        .Select(n => (INATNetwork)new NATNetwork((string)n.Attribute("name")!)).ToArray());

    /// <summary>
    /// Only a machine name is matched here, whereas VirtualBox also finds a machine by its UUID. An
    /// unknown name still throws VBOX_E_OBJECT_NOT_FOUND.
    /// </summary>
    public IMachine FindMachine(string nameOrId)
    {
        Host.Read(root => Host.MachineElement(root, nameOrId));
        return new Machine(nameOrId);
    }

    public IAppliance CreateAppliance() => new Appliance();

    public INATNetwork CreateNATNetwork(string networkName)
    {
        Host.Update(root =>
        {
            if (root.Elements("NATNetwork").Any(n => (string?)n.Attribute("name") == networkName))
                throw Host.Error(Host.VBOX_E_OBJECT_IN_USE, $"A NAT network named '{networkName}' already exists");
            root.Add(new XElement("NATNetwork", new XAttribute("name", networkName)));
            return 0;
        });
        return new NATNetwork(networkName);
    }

    public void RemoveNATNetwork(INATNetwork network) =>
        Host.Update(root => { ((NATNetwork)network).Element(root).Remove(); return 0; });

    public IMedium OpenMedium(string location, DeviceType deviceType, AccessMode accessMode, int forceNewUuid)
    {
        if (!File.Exists(location))
            throw Host.Error(Host.VBOX_E_FILE_ERROR, $"Could not find file for the medium '{location}'");
        return new Medium(deviceType, location);
    }
}

internal record Medium(DeviceType DeviceType, string Location) : IMedium;

internal record MediumAttachment(int Port, int Device, IMedium Medium) : IMediumAttachment;

internal record StorageController(string Name, StorageBus Bus, uint MaxPortCount, uint MaxDevicesPerPortCount) : IStorageController;

internal record ErrorInfo(string Component, string Text) : IVirtualBoxErrorInfo;

internal class Progress : IProgress
{
    public Progress(int resultCode = 0, string? error = null)
    {
        ResultCode = resultCode;
        ErrorInfo = error is null ? null! : new ErrorInfo("VirtualBox", error);
    }

    public int ResultCode { get; }
    public IVirtualBoxErrorInfo ErrorInfo { get; }
    /// <summary>
    /// Returns at once because every stub operation has already finished when its progress object
    /// is made. VirtualBox instead blocks here until the operation ends or the timeout passes.
    /// </summary>
    public void WaitForCompletion(int timeout) { }
}

internal class Machine : IMachine, IConsole, INetworkAdapter
{
    private readonly string name;

    public Machine(string name) => this.name = name;

    private T Read<T>(Func<XElement, T> read) => Host.Read(root => read(Host.MachineElement(root, name)));

    private void Update(Action<XElement> change) =>
        Host.Update(root => { change(Host.MachineElement(root, name)); return 0; });

    private void SetState(MachineState state) => Update(m => m.SetAttributeValue("state", state));

    public MachineState State => Read(m => Enum.Parse<MachineState>((string?)m.Attribute("state") ?? nameof(MachineState.MachineState_PoweredOff)));

    public Array StorageControllers => Read(m => m.Elements("StorageController").Select(c => (IStorageController)new StorageController(
        (string)c.Attribute("name")!, Enum.Parse<StorageBus>((string)c.Attribute("bus")!),
        (uint)c.Attribute("ports")!, (uint)c.Attribute("devices")!)).ToArray());

    /// <summary>
    /// The lock type is ignored here, while VirtualBox grants shared and write locks under
    /// different rules.
    /// </summary>
    public void LockMachine(Session session, LockType lockType) => ((SessionClass)session).Lock(this);

    /// <summary>
    /// The frontend name and the environment changes are ignored, and the machine is set Running at
    /// once. VirtualBox would report a Starting state in between.
    /// </summary>
    public IProgress LaunchVMProcess(Session session, string name, Array environmentChanges)
    {
        ((SessionClass)session).Lock(this);
        SetState(MachineState.MachineState_Running);
        return new Progress();
    }

    public string GetGuestPropertyValue(string property) => Read(m =>
        property == "/VirtualBox/GuestInfo/Net/0/V4/IP" && State == MachineState.MachineState_Running
            ? (string?)m.Attribute("guestIP") ?? string.Empty
            : string.Empty);

    /// <summary>
    /// Every slot returns the same adapter here, whereas VirtualBox gives each slot its own network
    /// adapter.
    /// </summary>
    public INetworkAdapter GetNetworkAdapter(uint slot) => this;

    public NetworkAttachmentType AttachmentType
    {
        get => Read(m => Enum.Parse<NetworkAttachmentType>((string?)m.Attribute("attachment") ?? nameof(NetworkAttachmentType.NetworkAttachmentType_Null)));
        set => Update(m => m.SetAttributeValue("attachment", value));
    }

    public string BridgedInterface
    {
        get => Read(m => (string?)m.Attribute("bridgedInterface") ?? string.Empty);
        set => Update(m => m.SetAttributeValue("bridgedInterface", value));
    }

    public string NATNetwork
    {
        get => Read(m => (string?)m.Attribute("natNetwork") ?? string.Empty);
        set => Update(m => m.SetAttributeValue("natNetwork", value));
    }

    public Array GetMediumAttachmentsOfController(string name) => Read(m => m.Elements("Attachment")
        .Where(a => (string?)a.Attribute("controller") == name)
        .Select(a => (IMediumAttachment)new MediumAttachment((int)a.Attribute("port")!, (int)a.Attribute("device")!,
            new Medium(Enum.Parse<DeviceType>((string)a.Attribute("type")!), (string)a.Attribute("location")!)))
        .ToArray());

    public void AttachDevice(string name, int controllerPort, int device, DeviceType type, IMedium medium) => Update(m =>
        m.Add(new XElement("Attachment", new XAttribute("controller", name), new XAttribute("port", controllerPort),
            new XAttribute("device", device), new XAttribute("type", type), new XAttribute("location", medium.Location))));

    public void DetachDevice(string name, int controllerPort, int device) => Update(m =>
        m.Elements("Attachment").Where(a => (string?)a.Attribute("controller") == name
            && (int)a.Attribute("port")! == controllerPort && (int)a.Attribute("device")! == device).Remove());

    /// <summary>
    /// Does nothing here, because each stub setter already writes VirtualBox.xml. VirtualBox saves
    /// pending machine settings to the machine's .vbox file on this call.
    /// </summary>
    public void SaveSettings() { }

    private string? unregisteredFolder;

    public Array Unregister(CleanupMode cleanupMode) => Host.Update(root =>
    {
        var machine = Host.MachineElement(root, name);
        unregisteredFolder = (string?)machine.Attribute("folder");
        machine.Remove();
        return cleanupMode == CleanupMode.CleanupMode_Full
            ? machine.Elements("Attachment").Where(a => (string?)a.Attribute("type") == nameof(DeviceType.DeviceType_HardDisk))
                .Select(a => (IMedium)new Medium(DeviceType.DeviceType_HardDisk, (string)a.Attribute("location")!)).ToArray()
            : Array.Empty<IMedium>();
    });

    public IProgress DeleteConfig(Array media)
    {
        foreach (IMedium medium in media)
            File.Delete(medium.Location);
        if (unregisteredFolder is not null && Directory.Exists(unregisteredFolder))
        {
            File.Delete(Path.Combine(unregisteredFolder, name + ".vbox"));
            if (!Directory.EnumerateFileSystemEntries(unregisteredFolder).Any())
                Directory.Delete(unregisteredFolder);
        }
        return new Progress();
    }

    public IProgress PowerDown()
    {
        SetState(MachineState.MachineState_PoweredOff);
        return new Progress();
    }

    /// <summary>
    /// The machine goes off at once here. In VirtualBox, the power button only sends an ACPI
    /// signal, and the guest decides whether and when to shut down.
    /// </summary>
    public void PowerButton() => SetState(MachineState.MachineState_PoweredOff);

    /// <summary>
    /// Only checks the state here; VirtualBox also restarts the running guest.
    /// </summary>
    public void Reset()
    {
        if (State != MachineState.MachineState_Running)
            throw Host.Error(Host.VBOX_E_INVALID_VM_STATE, "The machine is not running");
    }
}

internal class NATNetwork : INATNetwork
{
    public NATNetwork(string networkName) => NetworkName = networkName;

    public string NetworkName { get; }

    internal XElement Element(XElement root) =>
        root.Elements("NATNetwork").FirstOrDefault(n => (string?)n.Attribute("name") == NetworkName)
        ?? throw Host.Error(Host.VBOX_E_OBJECT_NOT_FOUND, $"Could not find a NAT network named '{NetworkName}'");

    private string Get(string attribute) => Host.Read(root => (string?)Element(root).Attribute(attribute) ?? string.Empty);

    private void Set(string attribute, object value) =>
        Host.Update(root => { Element(root).SetAttributeValue(attribute, value); return 0; });

    public string Network { get => Get("network"); set => Set("network", value); }
    public int IPv6Enabled { get => Get("ipv6") == "1" ? 1 : 0; set => Set("ipv6", value); }
    public int Enabled { get => Get("enabled") == "1" ? 1 : 0; set => Set("enabled", value); }
    public int NeedDhcpServer { get => Get("dhcp") == "1" ? 1 : 0; set => Set("dhcp", value); }

    private string[] Rules(int isIpv6) => Host.Read(root => Element(root).Elements(isIpv6 == 0 ? "Rule4" : "Rule6").Select(r => r.Value).ToArray());

    public Array PortForwardRules4 => Rules(0);
    public Array PortForwardRules6 => Rules(1);

    /// <summary>
    /// Rules read as "name:tcp:[hostIP]:hostPort:[guestIP]:guestPort", as VirtualBox lists them.
    /// </summary>
    public void AddPortForwardRule(int isIpv6, string ruleName, NATProtocol proto, string hostIP, ushort hostPort, string guestIP, ushort guestPort) =>
        Host.Update(root =>
        {
            var network = Element(root);
            var kind = isIpv6 == 0 ? "Rule4" : "Rule6";
            if (network.Elements(kind).Any(r => r.Value.Split(':')[0] == ruleName))
                throw Host.Error(Host.VBOX_E_OBJECT_IN_USE, $"A NAT rule of this name already exists: {ruleName}");
            var protocol = proto == NATProtocol.NATProtocol_TCP ? "tcp" : "udp";
            network.Add(new XElement(kind, $"{ruleName}:{protocol}:[{hostIP}]:{hostPort}:[{guestIP}]:{guestPort}"));
            return 0;
        });

    public void RemovePortForwardRule(int isIpv6, string ruleName) => Host.Update(root =>
    {
        Element(root).Elements(isIpv6 == 0 ? "Rule4" : "Rule6").Where(r => r.Value.Split(':')[0] == ruleName).Remove();
        return 0;
    });

    public void Start() => Set("running", 1);
    public void Stop() => Set("running", 0);
}

internal class VirtualSystemDescription : IVirtualSystemDescription
{
    internal readonly List<(VirtualSystemDescriptionType Type, string Value, string Extra)> Entries = new();

    public void GetDescription(out Array types, out Array refs, out Array ovfValues, out Array vboxValues, out Array extraConfigValues)
    {
        types = Entries.Select(e => e.Type).ToArray();
        refs = Entries.Select(_ => string.Empty).ToArray();
        ovfValues = Entries.Select(e => e.Value).ToArray();
        vboxValues = Entries.Select(e => e.Value).ToArray();
        extraConfigValues = Entries.Select(e => e.Extra).ToArray();
    }

    public void SetFinalValues(int[] enabled, Array vboxValues, Array extraConfigValues)
    {
        for (var i = 0; i < Entries.Count; i++)
            if (enabled[i] != 0)
                Entries[i] = (Entries[i].Type, (string)vboxValues.GetValue(i)!, (string)extraConfigValues.GetValue(i)!);
    }

    public void AddDescription(VirtualSystemDescriptionType type, string vboxValue, string extraConfigValue) =>
        Entries.Add((type, vboxValue, extraConfigValue));

    internal string? Value(VirtualSystemDescriptionType type) => Entries.LastOrDefault(e => e.Type == type).Value;
}

/// <summary>
/// Reads an OVF file: each VirtualSystem element becomes a machine named by its ovf:id.
/// </summary>
internal class Appliance : IAppliance
{
    private XDocument? ovf;
    private readonly List<VirtualSystemDescription> descriptions = new();

    public Array VirtualSystemDescriptions => descriptions.Cast<IVirtualSystemDescription>().ToArray();

    public IProgress Read(string file)
    {
        ovf = XDocument.Load(file);
        return new Progress();
    }

    public void Interpret()
    {
        foreach (var system in ovf!.Descendants().Where(e => e.Name.LocalName == "VirtualSystem"))
        {
            var description = new VirtualSystemDescription();
            var id = system.Attributes().First(a => a.Name.LocalName == "id").Value;
            description.AddDescription(VirtualSystemDescriptionType.VirtualSystemDescriptionType_Name, id, string.Empty);
            descriptions.Add(description);
        }
    }

    public IProgress ImportMachines(ImportOptions[] options)
    {
        foreach (var description in descriptions)
        {
            var name = description.Value(VirtualSystemDescriptionType.VirtualSystemDescriptionType_Name)!;
            var folder = Path.Combine(description.Value(VirtualSystemDescriptionType.VirtualSystemDescriptionType_BaseFolder)
                ?? Path.Combine(Host.HomePath, "Machines"), name);
            var imported = Host.Update(root =>
            {
                if (root.Elements("Machine").Any(m => (string?)m.Attribute("name") == name))
                    return false;
                root.Add(new XElement("Machine", new XAttribute("name", name), new XAttribute("state", MachineState.MachineState_PoweredOff),
                    new XAttribute("folder", folder),
                    new XElement("StorageController", new XAttribute("name", "IDE"), new XAttribute("bus", StorageBus.StorageBus_IDE),
                        new XAttribute("ports", 2), new XAttribute("devices", 2))));
                return true;
            });
            if (!imported)
                return new Progress(Host.VBOX_E_OBJECT_IN_USE, $"A machine named '{name}' already exists");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name + ".vbox"), $"<Machine name=\"{name}\" />");
        }
        return new Progress();
    }
}

/// <summary>
/// The host's registry of machines and NAT networks, in VirtualBox.xml under VBOX_USER_HOME.
/// </summary>
internal static class Host
{
    internal const int VBOX_E_OBJECT_NOT_FOUND = unchecked((int)0x80BB0001);
    internal const int VBOX_E_INVALID_VM_STATE = unchecked((int)0x80BB0002);
    internal const int VBOX_E_FILE_ERROR = unchecked((int)0x80BB0004);
    internal const int VBOX_E_INVALID_OBJECT_STATE = unchecked((int)0x80BB0007);
    internal const int VBOX_E_OBJECT_IN_USE = unchecked((int)0x80BB000C);

    private static readonly object gate = new();

    internal static string HomePath => Environment.GetEnvironmentVariable("VBOX_USER_HOME") is { Length: > 0 } home
        ? home
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "VirtualBox");

    private static string FilePath => Path.Combine(HomePath, "VirtualBox.xml");

    internal static COMException Error(int code, string message) => new(message, code);

    internal static XElement MachineElement(XElement root, string name) =>
        root.Elements("Machine").FirstOrDefault(m => (string?)m.Attribute("name") == name)
        ?? throw Error(VBOX_E_OBJECT_NOT_FOUND, $"Could not find a registered machine named '{name}'");

    internal static T Read<T>(Func<XElement, T> read)
    {
        lock (gate)
            return read(Load().Root!);
    }

    internal static T Update<T>(Func<XElement, T> change)
    {
        lock (gate)
        {
            // The lock file keeps other processes (the service, a test) from writing in between.
            using var fileLock = LockFile();
            var document = Load();
            var result = change(document.Root!);
            var temporary = FilePath + ".tmp";
            document.Save(temporary);
            File.Move(temporary, FilePath, overwrite: true);
            return result;
        }
    }

    private static FileStream LockFile()
    {
        Directory.CreateDirectory(HomePath);
        while (true)
        {
            try
            {
                return new FileStream(FilePath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                Thread.Sleep(10);
            }
        }
    }

    private static XDocument Load() =>
        File.Exists(FilePath) ? XDocument.Load(FilePath) : new XDocument(new XElement("VirtualBox"));
}
