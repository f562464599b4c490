/*
 * Exercises the appliance runtime layer against the file-backed VirtualBox stub and a fake
 * PowerShell. Each ApplianceTests instance builds its own service provider from in-memory
 * configuration. A test can therefore change a key and call Reload to drive the option-change
 * handling, while VirtualBoxHost helpers register machines and read back their XML elements to
 * check what the runtime wrote. HyperVTests build the Hyper-V types directly with canned
 * PowerShell answers instead of resolving them from the container.
 */
using Dalvitec.OPC.Appliance;
using Dalvitec.OPC.Appliance.Contracts;
using Dalvitec.OPC.Appliance.DependencyInjection.Extensions;
using Dalvitec.OPC.Appliance.HyperV;
using Dalvitec.OPC.Configuration;
using Dalvitec.OPC.Configuration.Options;
using Dalvitec.OPC.Registry.DependencyInjection.Extensions;
using Dalvitec.OPC.Shell.Contracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace Dalvitec.Tests.Appliance;

/// <summary>
/// xUnit does not run tests of one collection in parallel, so these tests never interleave their
/// reads and writes on the shared VirtualBox.xml registry.
/// </summary>
[Collection("Machine")]
public class ApplianceTests
{
    private readonly IConfigurationRoot configuration;
    private readonly ServiceProvider services;

    public ApplianceTests()
    {
        VirtualBoxHost.Ensure();
        // The machine name "absent" is never registered, so the runtime starts with no default
        // machine. The VirtualBox storage path sits under the stub's home so that imported
        // machines land beside its registry.
        configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Appliance:RuntimeType"] = "VIRTUALBOX",
            ["Appliance:Name"] = "absent",
            ["HyperV:ApplianceDownloadUrl"] = "http://127.0.0.1/hyperv.zip",
            ["VirtualBox:ApplianceDownloadUrl"] = "http://127.0.0.1/virtualbox.tar",
            ["VirtualBox:ApplianceStoragePath"] = Path.Combine(VirtualBoxHost.HomePath, "Machines"),
        }).Build();
        var collection = new ServiceCollection();
        collection.Configure<ApplianceOptions>(configuration.GetSection("Appliance"));
        collection.Configure<HyperVOptions>(configuration.GetSection("HyperV"));
        collection.Configure<VirtualBoxOptions>(configuration.GetSection("VirtualBox"));
        collection.AddSingleton<IPowerShell>(new FakePowerShell());
        collection.AddRegistry();
        collection.AddAppliance();
        services = collection.BuildServiceProvider();
    }

    /// <summary>
    /// Resolved on each access rather than kept in a field, so a test always sees whatever runtime
    /// the factory gives after the latest reload.
    /// </summary>
    private IApplianceRuntime Runtime => services.GetRequiredService<IApplianceRuntimeFactory>().Runtime;

    [Fact]
    public void ConfigurationFactoryMapsEachRuntimeAndRefusesUnknown()
    {
        var factory = services.GetRequiredService<IApplianceRuntimeConfigurationFactory>();

        Assert.Equal("http://127.0.0.1/hyperv.zip", factory.Get(ApplianceRuntimeType.HYPERV).DownloadUrl);
        Assert.Equal("http://127.0.0.1/virtualbox.tar", factory.Get(ApplianceRuntimeType.VIRTUALBOX).DownloadUrl);
        Assert.Throws<ArgumentException>(() => factory.Get(ApplianceRuntimeType.UNKNOWN));
    }

    [Fact]
    public void RuntimeFactoryBuildsVirtualBoxAndRebuildsItOnAnOptionsChange()
    {
        var machineName = VirtualBoxHost.RegisterMachine();
        var first = Runtime;
        Assert.Equal(ApplianceRuntimeType.VIRTUALBOX, first.RuntimeType);
        Assert.Null(first.DefaultMachine);

        // Reload fires the configuration's change token, which is how IOptionsMonitor sees the new
        // name. The factory is expected to answer with a different runtime object whose default
        // machine is the one just registered, reported OFF.
        configuration["Appliance:Name"] = machineName;
        configuration.Reload();

        Assert.NotSame(first, Runtime);
        Assert.Equal(ApplianceMachineState.OFF, Runtime.DefaultMachine!.State);

        // An unrecognised runtime type must make the factory give no runtime at all instead of
        // throwing.
        configuration["Appliance:RuntimeType"] = "UNKNOWN";
        configuration.Reload();
        Assert.Null(Runtime);
    }

    [Fact]
    public async Task VirtualBoxMachineImportsStartsResetsShutsDownAndDeletes()
    {
        var name = "import-" + Guid.NewGuid().ToString("N")[..8];
        var unpacked = Directory.CreateTempSubdirectory().FullName;
        // The stub's Appliance names each imported machine by the ovf:id of its VirtualSystem
        // element, so this minimal envelope is enough to import a machine called name.
        File.WriteAllText(Path.Combine(unpacked, "appliance.ovf"),
            $"<Envelope xmlns=\"http://schemas.dmtf.org/ovf/envelope/1\" xmlns:ovf=\"http://schemas.dmtf.org/ovf/envelope/1\"><VirtualSystem ovf:id=\"{name}\" /></Envelope>");
        var importPath = Path.Combine(VirtualBoxHost.HomePath, "Imported");

        var machine = Runtime.Import(name, unpacked, importPath)!;
        // The .vbox file appears under importPath/name only if the runtime passes importPath on as
        // the base folder. Without it, the stub would fall back to its own Machines folder.
        Assert.True(File.Exists(Path.Combine(importPath, name, name + ".vbox")));
        Assert.Equal(ApplianceMachineState.OFF, machine.State);
        Assert.Null(machine.IPAddress);

        Assert.True(await machine.Start());
        Assert.Equal(ApplianceMachineState.RUNNING, machine.State);
        // Starting a machine that is already running must report false instead of launching it
        // again.
        Assert.False(await machine.Start());
        Assert.True(await machine.Reset());
        Assert.Equal(ApplianceMachineState.RUNNING, machine.State);

        Assert.True(await machine.Shutdown());
        Assert.Equal(ApplianceMachineState.OFF, machine.State);
        // The stub's Reset throws VBOX_E_INVALID_VM_STATE when the machine is not running, and the
        // runtime must turn that into false.
        Assert.False(await machine.Reset());
        // Aborted must be reported as OFF, while Stuck must come out as UNKNOWN.
        Assert.Equal(ApplianceMachineState.OFF, Runtime.Find(VirtualBoxHost.RegisterMachine("MachineState_Aborted"))!.State);
        Assert.Equal(ApplianceMachineState.UNKNOWN, Runtime.Find(VirtualBoxHost.RegisterMachine("MachineState_Stuck"))!.State);

        // With deleteFiles set, the stub's DeleteConfig removes the .vbox file and then deletes
        // the folder once it is empty, which the last assertion checks.
        machine.Delete(deleteFiles: true);
        Assert.False(Runtime.MachineExists(name));
        Assert.False(Directory.Exists(Path.Combine(importPath, name)));
    }

    [Fact]
    public void VirtualBoxMachineAttachesNetworksAndMountsTheUserDataDisc()
    {
        // The machine is registered with a storage controller because mounting the disc attaches
        // it to one of the controllers the stub lists.
        var name = VirtualBoxHost.RegisterMachine(controller: true);
        var machine = Runtime.Find(name)!;
        var iso = Path.Combine(VirtualBoxHost.HomePath, name + ".iso");
        File.WriteAllText(iso, "iso");

        machine.Attach(Runtime.GetNetwork(NetworkMode.HOST_ONLY));
        // Host-only mode is expected to attach the adapter to the NAT network of that name, which
        // shows up in the machine's natNetwork attribute.
        Assert.Equal("Dalvitec", (string?)VirtualBoxHost.Machine(name)!.Attribute("natNetwork"));
        machine.MountUserData(iso);
        Assert.Equal(iso, (string?)VirtualBoxHost.Machine(name)!.Element("Attachment")!.Attribute("location"));
        machine.UnmountUserData(iso);
        Assert.Null(VirtualBoxHost.Machine(name)!.Element("Attachment"));
    }

    [Fact]
    public void MachineExistsIsFalseForAnUnknownName()
    {
        Assert.False(Runtime.MachineExists("no-such-machine"));
        Assert.Null(Runtime.Find("no-such-machine"));
    }

    [Fact]
    public void HostOnlyNetworkMapPortsConvergesTheForwardRules()
    {
        // The machine is registered as running with a guest IP, because the stub reports the IP
        // guest property only while the machine runs.
        var machine = Runtime.Find(VirtualBoxHost.RegisterMachine(state: "MachineState_Running", guestIP: "127.0.0.1"))!;
        var network = (IApplianceRuntimeHostOnlyNetwork)Runtime.GetNetwork(NetworkMode.NAT);
        network.Configure(new NetworkConfiguration { NetworkAddress = "10.0.2.0", Subnet = "255.255.255.0", IPAddress = "10.0.2.15" });

        network.MapPorts(machine, new ushort[] { 443, 8443 });

        var rules = (string[])((VirtualBox.INATNetwork[])new VirtualBox.VirtualBoxClass().NATNetworks)
            .Single(n => n.NetworkName == "Dalvitec").PortForwardRules4;
        Assert.Equal(new[] { "PortMap_443:tcp:[]:443:[10.0.2.15]:443", "PortMap_8443:tcp:[]:8443:[127.0.0.1]:8443" }, rules.Order());
    }
}

public class HyperVTests
{
    [Theory]
    [InlineData("{\"State\":\"Running\"}", ApplianceMachineState.RUNNING)]
    [InlineData("{\"State\":\"Saved\"}", ApplianceMachineState.OFF)]
    [InlineData("{\"State\":\"Starting\"}", ApplianceMachineState.STARTING)]
    [InlineData("{\"State\":\"Pausing\"}", ApplianceMachineState.STOPPING)]
    [InlineData(null, ApplianceMachineState.MISSING)]
    public void MachineStateMapsHyperVStatesAndReportsMissing(string? answer, ApplianceMachineState expected)
    {
        var powerShell = new FakePowerShell();
        if (answer != null)
            powerShell.Answers["Get-VM"] = answer;

        // With a null answer, Get-VM gets no canned reply, and the machine must then report
        // MISSING.
        Assert.Equal(expected, new HyperVMachine("Dalvitec", powerShell).State);
    }

    [Fact]
    public void GetNetworkRefusesAnUnsupportedMode()
    {
        var options = new ServiceCollection().Configure<ApplianceOptions>(o => o.Name = string.Empty)
            .BuildServiceProvider().GetRequiredService<IOptionsMonitor<ApplianceOptions>>();
        var runtime = new HyperVWorkstationRuntime(options, new FakePowerShell(), new ApplianceRuntimeConfiguration());

        Assert.IsType<HyperVBridgeNetwork>(runtime.GetNetwork(NetworkMode.BRIDGED));
        // Assert.Throws<Exception> passes only when exactly System.Exception is thrown, not a
        // subclass, so NAT mode must fail with a plain Exception.
        Assert.Throws<Exception>(() => runtime.GetNetwork(NetworkMode.NAT));
    }
}
