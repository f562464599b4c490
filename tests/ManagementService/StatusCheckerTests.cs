using System.Collections.Concurrent;
using Dalvitec.OPC.Appliance.DependencyInjection.Extensions;
using Dalvitec.OPC.Configuration.DependencyInjection.Extensions;
using Dalvitec.OPC.ManagementService.Appliance;
using Dalvitec.OPC.ManagementService.BroadcasterChannel;
using Dalvitec.OPC.ManagementService.BroadcasterChannel.Contracts;
using Dalvitec.OPC.Registry.DependencyInjection.Extensions;
using Dalvitec.OPC.RestClient.DependencyInjection.Extensions;
using Dalvitec.OPC.Shell.Contracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Dalvitec.Tests.ManagementService;

[Collection("Machine")]
public class StatusCheckerTests
{
    private readonly ControllerFixture controller;

    public StatusCheckerTests(ControllerFixture controller) => this.controller = controller;

    [Fact]
    public void MapsControllerStatusNotifiesOnProblemCountAndPausesWhileOptionsAreInvalid()
    {
        // The secret is the controller's key, and the named machine is registered as running.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Appliance:RuntimeType"] = "VIRTUALBOX",
            ["Appliance:Name"] = VirtualBoxHost.RegisterMachine(state: "MachineState_Running"),
            ["Appliance:Secret"] = ControllerFixture.Key,
            ["Network:NetworkMode"] = "BRIDGED",
        }).Build();
        var services = new ServiceCollection();
        services.AddConfiguration(new HostBuilderContext(new Dictionary<object, object>()) { Configuration = configuration });
        // The fake has no answers, so every typed PowerShell call made here returns the type's
        // default.
        services.AddSingleton<IPowerShell>(new FakePowerShell());
        services.AddRegistry();
        services.AddAppliance();
        services.AddRestClient();
        services.AddSingleton<StatusChecker>();
        using var provider = services.BuildServiceProvider();
        using var checker = provider.GetRequiredService<StatusChecker>();
        var statuses = new BlockingCollection<ApplianceStatus>();
        checker.Broadcast += statuses.Add;
        // Next waits up to 10 s and returns null on a timeout, so a missing broadcast fails the
        // test at the following member access.
        ApplianceStatus Next() => statuses.TryTake(out var status, TimeSpan.FromSeconds(10)) ? status : null!;
        checker.SubscriberAdded();
        // As LaunchAppliance does, the controller is first awaited with the ready check's 5 s;
        // a first TLS connection here can outlast the 500 ms that status calls allow.
        Assert.True(new Dalvitec.OPC.RestClient.Client("127.0.0.1", ControllerFixture.Key).GetReadyStatus());
        // RunAsync is left running in the background until Stop in the finally block.
        _ = checker.RunAsync();

        try
        {
            Assert.Equal(OPCState.AVAILABLE_OK, Next().OpcState);
            // Each status text maps to one state, and "other" falls back to UNKNOWN. Every change
            // yields exactly one broadcast, read by Next.
            foreach (var (text, state) in new[] { ("warning", OPCState.AVAILABLE_WARNING), ("error", OPCState.AVAILABLE_ERROR), ("other", OPCState.UNKNOWN), ("ok", OPCState.AVAILABLE_OK) })
            {
                controller.State.Status = text;
                Assert.Equal(state, Next().OpcState);
            }

            controller.State.ProblemCount = 3;
            var problems = Next();
            // A change to the problem count alone produces a broadcast, with the state still
            // AVAILABLE_OK.
            Assert.Equal((OPCState.AVAILABLE_OK, 3u), (problems.OpcState, problems.ProblemCount));

            configuration["Appliance:Name"] = string.Empty;
            configuration.Reload();
            // An empty machine name makes the options invalid. The pause gives the checker time to
            // see the reload; broadcasts already queued are then drained.
            Thread.Sleep(1500);
            while (statuses.TryTake(out _)) { }
            controller.State.ProblemCount = 4;
            // No broadcast arrives for the new count within 3 s, which shows that checking has
            // paused.
            Assert.False(statuses.TryTake(out _, TimeSpan.FromSeconds(3)));

            configuration["Appliance:Name"] = VirtualBoxHost.RegisterMachine(state: "MachineState_Running");
            configuration.Reload();
            // A valid, running machine name resumes checking, and the first broadcast already
            // carries the count of 4.
            Assert.Equal(4u, Next().ProblemCount);

            // A check that fails (the machine's state can't be read) is followed by the next one.
            var machines = File.ReadAllText(VirtualBoxHost.File);
            // The registry file is made unreadable for 1.5 s and then restored. The next problem
            // count must still be broadcast.
            File.WriteAllText(VirtualBoxHost.File, "<broken");
            Thread.Sleep(1500);
            File.WriteAllText(VirtualBoxHost.File, machines);
            controller.State.ProblemCount = 5;
            Assert.Equal(5u, Next().ProblemCount);
        }
        finally
        {
            checker.Stop();
            controller.State.Status = "ok";
            controller.State.ProblemCount = 0;
        }
    }
}

public class BoundedBroadcasterChannelTests
{
    private class Source : IBroadcastable<string>
    {
        public event IBroadcastable<string>.BroadcastHandler? Broadcast;
        /// <summary>
        /// The count shows how often the broadcaster adds and removes itself as a subscriber.
        /// </summary>
        public int Subscribers;
        public void Send(string item) => Broadcast?.Invoke(item);
        public void SubscriberAdded() => Subscribers++;
        public void SubscriberRemoved() => Subscribers--;
    }

    [Fact]
    public async Task DropsAnItemEqualToTheLastAndGivesTheLastToANewChannelWhenAsked()
    {
        var source = new Source();
        var broadcaster = new BoundedBroadcasterChannel<string>(source);
        var channel = await broadcaster.CreateChannel();

        source.Send("running");
        Assert.True(channel.Reader.TryRead(out var first));
        source.Send("running");
        // An item equal to the last one sent is dropped, so nothing is readable.
        Assert.False(channel.Reader.TryRead(out _));
        source.Send("stopped");
        Assert.True(channel.Reader.TryRead(out var second));
        Assert.Equal(("running", "stopped"), (first, second));

        var late = await broadcaster.CreateChannel(sendLastItem: true);
        var withoutLast = await broadcaster.CreateChannel();
        // Only the channel created with sendLastItem receives "stopped" at once; the other starts
        // empty.
        Assert.True(late.Reader.TryRead(out var last));
        Assert.Equal("stopped", last);
        Assert.False(withoutLast.Reader.TryRead(out _));

        broadcaster.UnregisterChannel(late);
        // Three channels were created and one was unregistered, so each CreateChannel adds a
        // subscriber and each UnregisterChannel removes one: 3 − 1 = 2.
        Assert.Equal(2, source.Subscribers);

        broadcaster.Dispose();
        source.Send("running");
        // After Dispose, items sent by the source no longer reach the channels.
        Assert.False(channel.Reader.TryRead(out _));
    }

    [Fact]
    public async Task BroadcastsWhileChannelsComeAndGo()
    {
        var source = new Source();
        var broadcaster = new BoundedBroadcasterChannel<string>(source);
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        // For 2 s, items are sent without pause while the loop below creates and unregisters
        // channels. The test passes if neither side throws and both finish.
        var sender = Task.Run(() =>
        {
            for (var i = 0; !stop.IsCancellationRequested; i++)
            {
                source.Send(i.ToString());
            }
        });

        while (!stop.IsCancellationRequested)
        {
            broadcaster.UnregisterChannel(await broadcaster.CreateChannel());
        }
        await sender;
    }
}
