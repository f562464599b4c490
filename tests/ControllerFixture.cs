using ApplianceController;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace Dalvitec.Tests;

/// <summary>
/// The appliance controller stand-in on 127.0.0.1:29443, the port the REST client always calls.
/// The "Machine" collection runs one test at a time: its tests share this machine's fixed ports,
/// the application data folder and the VirtualBox stand-in's registry.
/// </summary>
public class ControllerFixture : IAsyncLifetime
{
    public const string Key = "controller-test-key";

    public WebApplication App { get; private set; } = null!;
    public ControllerState State => App.Services.GetRequiredService<ControllerState>();

    public async Task InitializeAsync()
    {
        App = ApplianceControllerServer.Build(new[] { $"--Key={Key}", "--Instances=helpdesk" });
        await App.StartAsync();
    }

    public async Task DisposeAsync() => await App.DisposeAsync();
}

[CollectionDefinition("Machine")]
public class MachineCollection : ICollectionFixture<ControllerFixture> { }

/// <summary>
/// Collects what the code logs through Serilog's static logger.
/// </summary>
public class LogCollector : ILogEventSink
{
    public List<string> Messages { get; } = new();

    public static LogCollector Install()
    {
        var collector = new LogCollector();
        Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Sink(collector).CreateLogger();
        return collector;
    }

    public void Emit(LogEvent logEvent)
    {
        lock (Messages)
            Messages.Add(logEvent.RenderMessage());
    }
}
