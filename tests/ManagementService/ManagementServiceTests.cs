using Dalvitec.OPC.GRPC;
using Grpc.Core;
using Xunit;

namespace Dalvitec.Tests.ManagementService;

/// <summary>
/// The service started as the README says, with the CLI's certificates, a running stand-in
/// machine with guest IP 127.0.0.1 and the controller stand-in behind it.
/// </summary>
public sealed class ServiceFixture : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so the snapshot is taken before the
    /// machine is registered and the app data is prepared.
    /// </summary>
    private readonly Programs.AppDataSnapshot snapshot = new();

    public ServiceFixture()
    {
        MachineName = VirtualBoxHost.RegisterMachine(state: "MachineState_Running");
        Programs.PrepareAppData(MachineName);
        Service = new Programs.Service();
    }

    public string MachineName { get; }
    public Programs.Service Service { get; }

    public string? MachineState => (string?)VirtualBoxHost.Machine(MachineName)?.Attribute("state");

    public void Dispose()
    {
        // The service is disposed before the snapshot.
        Service.Dispose();
        snapshot.Dispose();
    }
}

[Collection("Machine")]
public class ManagementServiceTests : IClassFixture<ServiceFixture>
{
    private readonly ServiceFixture fixture;
    private readonly ControllerFixture controller;

    public ManagementServiceTests(ServiceFixture fixture, ControllerFixture controller)
    {
        this.fixture = fixture;
        this.controller = controller;
    }

    /// <summary>
    /// Each use builds a new client on a channel that carries the client certificate by default.
    /// </summary>
    private ApplianceControl.ApplianceControlClient Control => new(fixture.Service.Channel());

    [Fact]
    public void ACallWithoutTheClientCertificateIsRefused()
    {
        var client = new Configuration.ConfigurationClient(fixture.Service.Channel(withClientCertificate: false));

        Assert.ThrowsAny<RpcException>(() => client.GetConfigurationStatus(new GetConfigurationStatusRequest()));
    }

    private static bool WaitFor(Func<bool> condition, int seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        // The condition is polled every 200 ms until it holds or the deadline passes. It is then
        // evaluated once more, so a condition that becomes true at the deadline still counts.
        while (!condition() && DateTime.UtcNow < deadline)
            Thread.Sleep(200);
        return condition();
    }

    [Fact]
    public void ConfigurationStatusReflectsConfigurationXml()
    {
        var client = new Configuration.ConfigurationClient(fixture.Service.Channel());
        bool Completed() => client.GetConfigurationStatus(new GetConfigurationStatusRequest()).InitialSetupCompleted;
        Assert.True(Completed());

        var options = Programs.ConfigurationFile.Read();
        options.Application.InitialSetupCompleted = false;
        Programs.ConfigurationFile.Write(options);
        // The service picks up the rewritten configuration.xml without a restart, but not at once,
        // hence the wait.
        Assert.True(WaitFor(() => !Completed()));

        options.Application.InitialSetupCompleted = true;
        Programs.ConfigurationFile.Write(options);
        Assert.True(WaitFor(Completed));

        var configuration = client.GetConfiguration(new GetConfigurationRequest());
        Assert.Equal(Dalvitec.OPC.GRPC.NetworkMode.Bridged, configuration.OptionsRoot.NetworkOptions.NetworkMode);
        // Bridged mode comes from the prepared app data, and no existing network interface index
        // is set.
        Assert.False(configuration.HasExistingNetworkInterfaceIndex);
    }

    [Fact]
    public async Task StatusStreamDeliversTheMachineAndControllerStatus()
    {
        var client = new Dalvitec.OPC.GRPC.ApplianceStatus.ApplianceStatusClient(fixture.Service.Channel());
        // The 40 s limit cancels the stream if AvailableOk never arrives; the loop keeps the last
        // response seen.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        using var call = client.StreamApplianceStatus(new ApplianceStatusRequest(), cancellationToken: cts.Token);

        ApplianceStatusResponse? status = null;
        await foreach (var response in call.ResponseStream.ReadAllAsync(cts.Token))
        {
            status = response;
            if (response.OPCState == OPCState.AvailableOk)
                break;
        }

        Assert.Equal(ApplianceMachineState.Running, status!.ApplianceMachineState);
        Assert.Equal(OPCState.AvailableOk, status.OPCState);
        Assert.Equal((uint)controller.State.ProblemCount, status.ProblemCount);
        var helpdesk = Assert.Single(status.Instances, i => i.Name == "helpdesk");
        // The URL joins the controller address with the "helpdesk" instance that ControllerFixture
        // starts the controller with.
        Assert.Equal("https://127.0.0.1:29443/helpdesk/help", helpdesk.HelpCentreUrl);
    }

    [Fact]
    public void ShutdownStartResetAndDeleteChangeTheMachine()
    {
        Control.ShutdownAppliance(new ShutdownApplianceRequest());
        // The state is checked straight after each call, so each control call returns only once
        // the machine's state has changed.
        Assert.Equal("MachineState_PoweredOff", fixture.MachineState);

        Control.StartAppliance(new StartApplianceRequest());
        Assert.Equal("MachineState_Running", fixture.MachineState);

        Control.ResetAppliance(new ResetApplianceRequest());
        Assert.Equal("MachineState_Running", fixture.MachineState);

        Control.DeleteAppliance(new DeleteApplianceRequest { DeleteFiles = true, DeleteNetwork = true });
        Assert.Null(fixture.MachineState);

        // The machine is registered again under the same name and running, because later tests in
        // this class use the same fixture.
        VirtualBoxHost.RegisterMachine(state: "MachineState_Running", name: fixture.MachineName);
    }

    [Fact]
    public void GenerateSessionUrlReturnsTheControllersSessionUrlOrNoneWhenTheMachineIsOff()
    {
        var url = new Uri(Control.GenerateSessionUrl(new GenerateSessionUrlRequest()).SessionURL);

        Assert.Equal("https://127.0.0.1:29443/login", url.GetLeftPart(UriPartial.Path));
        Assert.Contains("skip-first-run=1", url.Query);

        Control.ShutdownAppliance(new ShutdownApplianceRequest());
        try
        {
            Assert.Equal(string.Empty, Control.GenerateSessionUrl(new GenerateSessionUrlRequest()).SessionURL);
        }
        finally
        {
            // The machine is restarted even when the assertion fails, so the other tests still
            // find it running.
            Control.StartAppliance(new StartApplianceRequest());
        }
    }
}
