/*
 * Checks the system setup service from two sides: over gRPC against the running service and a
 * registered machine, and directly against the setup thread, runner and single actions using test
 * doubles and a temporary folder. The direct tests run actions that write "apply"/"revert" entries
 * to one shared list, so the order of those entries shows what ran. They also inspect the
 * configuration and state files the thread writes. The runner tests capture the action list a
 * runner builds instead of running it, then compare type names. The archive tests build real zip
 * and tar files and check what the unpack actions extract.
 */
using System.Formats.Tar;
using System.IO.Compression;
using Dalvitec.OPC.Appliance;
using Dalvitec.OPC.Appliance.Contracts;
using Dalvitec.OPC.Configuration;
using Dalvitec.OPC.Configuration.Options;
using Dalvitec.OPC.GRPC;
using Dalvitec.OPC.ManagementService.Appliance.Contracts;
using Dalvitec.OPC.ManagementService.DependencyInjection.Extensions;
using Dalvitec.OPC.ManagementService.ProductDetection;
using Dalvitec.OPC.ManagementService.SystemSetup;
using Dalvitec.OPC.ManagementService.SystemSetup.Actions;
using Dalvitec.OPC.ManagementService.SystemSetup.Contracts;
using Dalvitec.OPC.ManagementService.SystemSetup.Exceptions;
using Dalvitec.OPC.ProductDetection;
using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;
using ApplianceRuntimeType = Dalvitec.OPC.Configuration.ApplianceRuntimeType;
using DomainConfigurationType = Dalvitec.OPC.ManagementService.SystemSetup.ConfigurationType;
using DomainExecutionStatus = Dalvitec.OPC.ManagementService.SystemSetup.ExecutionStatus;
using DomainMigrationPreference = Dalvitec.OPC.ManagementService.SystemSetup.MigrationPreference;

namespace Dalvitec.Tests.ManagementService;

/// <summary>
/// Tests in the "Machine" collection run one after another, so runs against the shared service and
/// machine never overlap.
/// </summary>
[Collection("Machine")]
public class SystemSetupServiceTests : IClassFixture<ServiceFixture>
{
    private readonly ServiceFixture fixture;

    public SystemSetupServiceTests(ServiceFixture fixture) => this.fixture = fixture;

    private static readonly StartSystemSetupRequest RECONFIGURE = new()
    {
        ConfigurationType = Dalvitec.OPC.GRPC.ConfigurationType.ReconfigureOnly,
        NetworkMode = Dalvitec.OPC.GRPC.NetworkMode.Bridged,
        IPv4AllocationStrategy = Dalvitec.OPC.GRPC.IPAllocationStrategy.Dhcp,
    };

    /// <summary>
    /// Polls the status every 250 ms, for at most 90 s (about 360 polls), and returns the first
    /// status that is neither Applying nor RollingBack.
    /// </summary>
    private Dalvitec.OPC.GRPC.ExecutionStatus WaitForEnd(SystemSetup.SystemSetupClient client)
    {
        var deadline = DateTime.UtcNow.AddSeconds(90);
        while (DateTime.UtcNow < deadline)
        {
            var status = client.GetSystemSetupExecutionStatus(new SystemSetupExecutionStatusRequest()).ExecutionStatus;
            // Applying and RollingBack are the only states in which the run is still moving, so
            // any other status counts as final.
            if (status is not (Dalvitec.OPC.GRPC.ExecutionStatus.Applying or Dalvitec.OPC.GRPC.ExecutionStatus.RollingBack))
                return status;
            Thread.Sleep(250);
        }
        throw new TimeoutException();
    }

    [Fact]
    public async Task ReconfigureStreamsProgressAndRollsBackWhatRanWhenAWindowsStepFails()
    {
        // A reconfigure has five actions, as the runner test below shows: ShutdownAppliance,
        // DetachUserDataISO, ConfigureApplianceNetwork, GenerateUserDataISO, LaunchAppliance. The
        // network step is therefore task 3 of 5.
        var client = new SystemSetup.SystemSetupClient(fixture.Service.Channel());

        client.StartSystemSetup(RECONFIGURE);
        var messages = new List<SystemSetupStatusResponse>();
        // The stream is opened after the start call, and the loop ends only when the service
        // closes the stream. So the messages hold every update that was sent from that point on.
        using var call = client.StreamSystemSetupStatus(new SystemSetupStatusRequest());
        await foreach (var update in call.ResponseStream.ReadAllAsync())
            messages.Add(update);

        // The run is expected to end rolled back, to have reported a machine restart while
        // reverting, and to leave the machine running.
        Assert.Equal(Dalvitec.OPC.GRPC.ExecutionStatus.RolledBack, WaitForEnd(client));
        Assert.Contains(messages, m => m.Message == "Configuring VM network" && (m.CurrentTask, m.TotalTasks) == (3, 5));
        Assert.Contains(messages, m => m.Message == "Re-starting VM" && m.IsReverting);
        Assert.Equal("MachineState_Running", fixture.MachineState);
    }

    [Fact]
    public void CancelDuringARunEndsRolledBack()
    {
        var client = new SystemSetup.SystemSetupClient(fixture.Service.Channel());

        client.StartSystemSetup(RECONFIGURE);
        // Cancels straight after starting, so the cancel lands while the run is still in progress.
        client.CancelSystemSetup(new CancelSystemSetupRequest());

        Assert.Equal(Dalvitec.OPC.GRPC.ExecutionStatus.RolledBack, WaitForEnd(client));
        Assert.Equal("MachineState_Running", fixture.MachineState);
    }
}

/// <summary>
/// An action that records what is done with it, in the order shared by a test.
/// </summary>
internal class RecordingAction : IAction
{
    private readonly List<string> log;
    /// <summary>
    /// Every instance writes to the list it is given, so several actions in one test write their
    /// entries in one shared order.
    /// </summary>
    public RecordingAction(string name, int priority, List<string> log) { Name = name; Priority = priority; this.log = log; }
    public string Name { get; }
    public int Priority { get; }
    public bool FailApply { get; init; }
    public bool FailRevert { get; init; }
    public bool RequestReboot { get; init; }
    public bool WaitForCancel { get; init; }
    /// <summary>
    /// Always true, so every recording action handed to a thread is treated as applicable.
    /// </summary>
    public bool ConvergeApplies(SetupContext context) => true;

    public void Apply(SetupContext context, ISystemSetupRunner.ProgressChangeHandler progress, CancellationTokenSource cts)
    {
        // The entry is written before any failure is thrown, so a failing action still appears as
        // applied. The tests expect it to be reverted as well.
        log.Add("apply " + Name);
        progress(Name);
        // Blocks for up to 10 s or until the run's token is cancelled, whichever comes first. This
        // gives a test time to cancel while this action is running.
        if (WaitForCancel) cts.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(10));
        // The reboot flag is set before FailApply is checked, so an action can both ask for a
        // reboot and throw.
        if (RequestReboot) context.SaveStateAndFlagForReboot();
        if (FailApply) throw new InvalidOperationException(Name);
    }

    public void Revert(SetupContext context, ISystemSetupRunner.ProgressChangeHandler progress, CancellationTokenSource cts)
    {
        // Logged before FailRevert is checked, so a failing revert still shows in the log.
        log.Add("revert " + Name);
        if (FailRevert) throw new InvalidOperationException(Name);
    }
}

/// <summary>
/// Every method does nothing, and RunAsync completes at once, so no status checks run during a
/// test.
/// </summary>
internal class IdleStatusChecker : IStatusChecker
{
    public void PauseChecks() { }
    public void ResumeChecks() { }
    public void ApplyFrequentPolling() { }
    public void ApplyInfrequentPolling() { }
    public Task RunAsync() => Task.CompletedTask;
    public void Stop() { }
    public void Dispose() { }
}

/// <summary>
/// A runtime of the given type whose paths are test folders; what the rules below don't reach
/// is not supported.
/// </summary>
internal class TestRuntime : IApplianceRuntime
{
    public ApplianceRuntimeType RuntimeType { get; init; }
    public bool IsInstalled { get; init; }
    public string ApplianceLocalFilePath { get; init; } = string.Empty;
    public string ApplianceDecompressionPath { get; init; } = string.Empty;
    public IApplianceMachine? DefaultMachine => null;
    public bool IsVirtualisationEnabled => true;
    public bool ShouldCleanupDecompressionPath => true;
    public string ApplianceDownloadUrl { get; init; } = string.Empty;
    /// <summary>
    /// Imports read from the same folder that archives are unpacked into.
    /// </summary>
    public string ApplianceImportPath => ApplianceDecompressionPath;
    public bool ApplianceRequiresDecompression => true;
    public bool MachineExists(string machineName) => false;
    public IApplianceMachine? Find(string machineName) => null;
    public IApplianceMachine? Import(string machineName, string decompressionDataPath, string importDataPath) => throw new NotSupportedException();
    public RuntimeInstallResult Install(CancellationTokenSource cts, IApplianceRuntime.RuntimeInstallProgressHandler progressHandler) => throw new NotSupportedException();
    public IApplianceRuntimeNetwork GetNetwork(Dalvitec.OPC.Configuration.NetworkMode networkMode) => throw new NotSupportedException();
}

internal class TestRuntimeFactory : IApplianceRuntimeFactory
{
    public IApplianceRuntime Runtime { get; init; } = new TestRuntime();
    /// <summary>
    /// Both methods hand back the one configured runtime, whatever type is asked for.
    /// </summary>
    public IApplianceRuntime Detect() => Runtime;
    public IApplianceRuntime Create(ApplianceRuntimeType runtimeType) => Runtime;
    public void Dispose() { }
}

public class SystemSetupRuleTests
{
    /// <summary>
    /// xUnit makes a new instance of this class for each test, so every test gets its own temporary
    /// folder and empty lists.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    private readonly List<string> log = new();
    private readonly List<DomainExecutionStatus> statuses = new();
    private readonly List<ProgressUpdate> progress = new();

    /// <summary>
    /// Each access builds a new writer for the same file, so a test can write through one writer
    /// and read through another.
    /// </summary>
    private ObjectFileWriter<OptionsRoot> ConfigurationWriter => new(Path.Combine(folder, "configuration.xml"));
    private ObjectFileWriter<SetupState> StateWriter => new(Path.Combine(folder, "state.xml"));
    private static ProductScanner Scanner => new(new RegistryAccessor(), new FakePowerShell());

    /// <summary>
    /// A full install with no completed actions, the common case for the thread tests.
    /// </summary>
    private DomainExecutionStatus Run(params IAction[] actions) => Run(DomainConfigurationType.FULL_INSTALL, new(), actions);

    /// <summary>
    /// Runs the actions on a setup thread, resumed after the completed ones where any are given;
    /// whileRunning is called once the thread has started.
    /// </summary>
    private DomainExecutionStatus Run(DomainConfigurationType type, List<IAction> completed, IAction[] actions, Action<ISystemSetupThread>? whileRunning = null)
    {
        // The request names the appliance "Dalvitec" on a VirtualBox runtime, which the saved
        // configuration and state are checked against.
        var context = new SetupContext(new ConvergeRequest { ConfigurationType = type, ApplianceName = "Dalvitec" },
            new TestRuntime { RuntimeType = ApplianceRuntimeType.VIRTUALBOX }, Scanner);
        var factory = new SystemSetupThreadFactory(new IdleStatusChecker(), ConfigurationWriter, StateWriter);
        // Only a resumed run passes completed actions, and the thread factory has a separate
        // overload for that case.
        var thread = completed.Count == 0
            ? factory.Create(actions.ToList(), context, statuses.Add, progress.Add)
            : factory.Create(actions.ToList(), completed, context, statuses.Add, progress.Add);
        thread.Start();
        // Runs on the test thread after Start and before the wait loop, so it can block until it
        // has acted on the running thread.
        whileRunning?.Invoke(thread);
        while (thread.IsAlive) Thread.Sleep(10);
        return thread.ExecutionStatus;
    }

    private RecordingAction Action(string name, bool failApply = false, bool failRevert = false, bool reboot = false, bool waitForCancel = false) =>
        new(name, 0, log) { FailApply = failApply, FailRevert = failRevert, RequestReboot = reboot, WaitForCancel = waitForCancel };

    [Fact]
    public void ThreadAppliesInOrderAndSavesTheConfiguration()
    {
        Assert.Equal(DomainExecutionStatus.COMPLETED, Run(Action("a"), Action("b")));

        Assert.Equal(new[] { "apply a", "apply b" }, log);
        // Exactly these two status changes are expected, with nothing in between.
        Assert.Equal(new[] { DomainExecutionStatus.APPLYING, DomainExecutionStatus.COMPLETED }, statuses);
        Assert.Equal("Dalvitec", ConfigurationWriter.Read().Appliance.Name);

        // A reconfigure keeps the configured appliance's name and VM path.
        var configured = ConfigurationWriter.Read();
        configured.Appliance.Name = "Dalvitec Legacy";
        configured.Appliance.VMPath = "legacy.vbox";
        ConfigurationWriter.Write(configured);
        // The request still names "Dalvitec", yet the name and VM path already in the file are
        // expected to survive.
        Assert.Equal(DomainExecutionStatus.COMPLETED, Run(DomainConfigurationType.RECONFIGURE_ONLY, new(), new IAction[] { Action("c") }));
        var saved = ConfigurationWriter.Read().Appliance;
        Assert.Equal(("Dalvitec Legacy", "legacy.vbox"), (saved.Name, saved.VMPath));
    }

    [Fact]
    public void ThreadStopsAtARebootRequestWritesTheStateAndResumesCountingTheEarlierSteps()
    {
        var a = Action("a", reboot: true);
        // a asks for a reboot, so b is never applied and the run stops waiting for a reboot.
        Assert.Equal(DomainExecutionStatus.PENDING_REBOOT, Run(a, Action("b")));

        Assert.Equal(new[] { "apply a" }, log);
        var state = StateWriter.Read();
        // Both lists store type names, not instances. So each holds one copy of the
        // RecordingAction name: b as pending and a as completed.
        Assert.Equal(new[] { typeof(RecordingAction).FullName }, state.PendingActions);
        Assert.Equal(new[] { typeof(RecordingAction).FullName }, state.CompletedActions);
        Assert.Equal("Dalvitec", state.ConvergeRequest.ApplianceName);

        Assert.Equal(DomainExecutionStatus.COMPLETED, Run(DomainConfigurationType.FULL_INSTALL, new() { a }, new IAction[] { Action("b") }));
        // One completed action plus one pending action gives a total of 2, and the last update
        // counts the run as finished at 2 of 2.
        Assert.Equal((2, 2), (progress[^1].CurrentTask, progress[^1].TotalTasks));
    }

    [Fact]
    public void ThreadRollsBackACancelThatArrivesDuringTheLastAction()
    {
        var status = Run(DomainConfigurationType.RECONFIGURE_ONLY, new(), new IAction[] { Action("a"), Action("b", waitForCancel: true) }, thread =>
        {
            while (!log.Contains("apply b")) Thread.Sleep(10);
            thread.Cancel();
        });

        Assert.Equal(DomainExecutionStatus.ROLLED_BACK, status);
        // Both the action that was running and the one before it are reverted, in reverse order.
        Assert.Equal(new[] { "apply a", "apply b", "revert b", "revert a" }, log);
        // A rolled-back run is expected to leave no configuration file behind.
        Assert.False(File.Exists(ConfigurationWriter.ObjectSavePath));
    }

    [Fact]
    public void ThreadRevertsCompletedActionsInReverseOnAFailure()
    {
        // d comes after the failing c, so it is never applied. c itself is reverted before b and
        // a.
        Assert.Equal(DomainExecutionStatus.ROLLED_BACK, Run(Action("a"), Action("b"), Action("c", failApply: true), Action("d")));

        Assert.Equal(new[] { "apply a", "apply b", "apply c", "revert c", "revert b", "revert a" }, log);
        Assert.Equal(new[] { DomainExecutionStatus.APPLYING, DomainExecutionStatus.ROLLING_BACK, DomainExecutionStatus.ROLLED_BACK }, statuses);
        Assert.False(File.Exists(ConfigurationWriter.ObjectSavePath));
    }

    [Fact]
    public void ThreadEndsAbortedWhenARevertThrows()
    {
        // c fails and is reverted, then b's revert throws. a is never reverted, and the run ends
        // aborted instead of rolled back.
        Assert.Equal(DomainExecutionStatus.ABORTED, Run(Action("a"), Action("b", failRevert: true), Action("c", failApply: true)));

        Assert.Equal(new[] { "apply a", "apply b", "apply c", "revert c", "revert b" }, log);
        // The last status is ABORTED, which Run returns; the one before it must be ABORTING.
        Assert.Equal(DomainExecutionStatus.ABORTING, statuses[^2]);
    }

    /// <summary>
    /// Captures the actions a runner hands to its thread instead of running them.
    /// </summary>
    private class CapturingThreadFactory : ISystemSetupThreadFactory, ISystemSetupThread
    {
        /// <summary>
        /// Set on every Create call, including through the overload that also takes completed
        /// actions.
        /// </summary>
        public List<IAction> Pending = new();
        public List<IAction> Completed = new();
        public bool IsAlive { get; set; }
        public DomainExecutionStatus ExecutionStatus => DomainExecutionStatus.APPLYING;
        /// <summary>
        /// Only marks the thread alive; nothing runs, and IsAlive stays true afterwards.
        /// </summary>
        public void Start() => IsAlive = true;
        public void Cancel() { }

        public ISystemSetupThread Create(List<IAction> pendingActions, SetupContext context,
            ISystemSetupRunner.StatusChangeHandler statusChangeHandler, ISystemSetupRunner.ProgressUpdateHandler reportProgressHandler)
        {
            Pending = pendingActions;
            return this;
        }

        public ISystemSetupThread Create(List<IAction> pendingActions, List<IAction> completedActions, SetupContext context,
            ISystemSetupRunner.StatusChangeHandler statusChangeHandler, ISystemSetupRunner.ProgressUpdateHandler reportProgressHandler)
        {
            Completed = completedActions;
            // Records the completed actions first, then shares the single-list path so Pending is
            // set the same way.
            return Create(pendingActions, context, statusChangeHandler, reportProgressHandler);
        }
    }

    private (SystemSetupRunner, CapturingThreadFactory) Runner(ApplianceRuntimeType runtimeType, bool installed)
    {
        var services = new ServiceCollection();
        services.Configure<ApplicationOptions>(o => o.CommonAppDataStoragePath = folder);
        // Registers the real set of actions, which the runner is given to choose from.
        services.AddSystemSetupRunner();
        var actions = services.BuildServiceProvider().GetRequiredService<IEnumerable<IAction>>();
        var threads = new CapturingThreadFactory();
        // The runtime reports the requested type and installed flag; these drive which actions the
        // runner picks.
        var runtimes = new TestRuntimeFactory { Runtime = new TestRuntime { RuntimeType = runtimeType, IsInstalled = installed } };
        return (new SystemSetupRunner(threads, runtimes, actions, StateWriter, Scanner), threads);
    }

    /// <summary>
    /// Compares by short type name, so the lists can be checked against nameof values.
    /// </summary>
    private static string[] Names(IEnumerable<IAction> actions) => actions.Select(a => a.GetType().Name).ToArray();

    [Fact]
    public void RunnerPicksAndOrdersTheActionsOfEachRequest()
    {
        var (runner, threads) = Runner(ApplianceRuntimeType.VIRTUALBOX, installed: false);
        runner.StartConverge(new ConvergeRequest { ConfigurationType = DomainConfigurationType.FULL_INSTALL, MigrationPreference = DomainMigrationPreference.MIGRATE });
        // A VirtualBox full install without a runtime, migrating, gets 11 actions. These include
        // the runtime install, the backup, the tar unpack and the instance backup import at the
        // end.
        Assert.Equal(new[] { nameof(InstallApplianceRuntime), nameof(BackupPreviousVersion), nameof(DisablePreviousVersion),
            nameof(DownloadApplianceFile), nameof(UnpackTarApplianceFile), nameof(ImportApplianceFile), "PostImportCleanup",
            nameof(ConfigureApplianceNetwork), nameof(GenerateUserDataISO), nameof(LaunchAppliance), nameof(ImportInstanceBackup) }, Names(threads.Pending));
        // The first run is still marked alive by the capturing thread, so a second start on the
        // same runner must be refused.
        Assert.Throws<AlreadyRunningException>(() => runner.StartConverge(new ConvergeRequest()));

        (runner, threads) = Runner(ApplianceRuntimeType.HYPERV, installed: true);
        runner.StartConverge(new ConvergeRequest { ConfigurationType = DomainConfigurationType.FULL_INSTALL, MigrationPreference = DomainMigrationPreference.DISABLE });
        // An installed Hyper-V runtime that disables the previous version gets 7 actions: no
        // runtime install or backup, a zip unpack, and no post-import cleanup or instance import.
        Assert.Equal(new[] { nameof(DisablePreviousVersion), nameof(DownloadApplianceFile), nameof(UnpackZipApplianceFile),
            nameof(ImportApplianceFile), nameof(ConfigureApplianceNetwork), nameof(GenerateUserDataISO), nameof(LaunchAppliance) }, Names(threads.Pending));

        (runner, threads) = Runner(ApplianceRuntimeType.VIRTUALBOX, installed: true);
        runner.StartConverge(new ConvergeRequest { ConfigurationType = DomainConfigurationType.RECONFIGURE_ONLY });
        Assert.Equal(new[] { nameof(ShutdownAppliance), nameof(DetachUserDataISO), nameof(ConfigureApplianceNetwork),
            nameof(GenerateUserDataISO), nameof(LaunchAppliance) }, Names(threads.Pending));
    }

    [Fact]
    public void ResumeContinuesFromStateXml()
    {
        var (runner, threads) = Runner(ApplianceRuntimeType.VIRTUALBOX, installed: true);
        StateWriter.Write(new SetupState
        {
            ConvergeRequest = new ConvergeRequest { ConfigurationType = DomainConfigurationType.FULL_INSTALL },
            PendingActions = { typeof(DownloadApplianceFile).FullName!, typeof(LaunchAppliance).FullName! },
            CompletedActions = { typeof(InstallApplianceRuntime).FullName! },
        });

        runner.ResumeConverge();

        Assert.Equal(new[] { nameof(DownloadApplianceFile), nameof(LaunchAppliance) }, Names(threads.Pending));
        Assert.Equal(new[] { nameof(InstallApplianceRuntime) }, Names(threads.Completed));
        // Resuming is expected to use up the state file, so the same run is not resumed twice.
        Assert.False(File.Exists(StateWriter.ObjectSavePath));
    }

    private void Unpack(IAction action, ApplianceRuntimeType runtimeType, string archive)
    {
        var decompressed = Path.Combine(folder, "decompressed");
        // The archive is given as a bare file name. The caller builds the action with the storage
        // path set to the folder that holds the archive.
        var context = new SetupContext(new ConvergeRequest(), new TestRuntime
        {
            RuntimeType = runtimeType,
            ApplianceLocalFilePath = archive,
            ApplianceDecompressionPath = decompressed,
        }, Scanner);
        var progress = new List<float>();

        // Progress is collected so the callback has somewhere to write, but it is not checked.
        action.Apply(context, (_, percentage) => progress.Add(percentage), new CancellationTokenSource());

        Assert.Equal("disk", File.ReadAllText(Path.Combine(decompressed, "vm", "disk.img")));
        Assert.Equal("<Envelope />", File.ReadAllText(Path.Combine(decompressed, "vm", "appliance.ovf")));
        // Reverting must remove the whole decompression folder.
        action.Revert(context, (_, _) => { }, new CancellationTokenSource());
        Assert.False(Directory.Exists(decompressed));
    }

    private string ArchiveSource()
    {
        // Calling this twice rewrites the same two files with the same content.
        var source = Path.Combine(folder, "source");
        Directory.CreateDirectory(Path.Combine(source, "vm"));
        File.WriteAllText(Path.Combine(source, "vm", "disk.img"), "disk");
        File.WriteAllText(Path.Combine(source, "vm", "appliance.ovf"), "<Envelope />");
        return source;
    }

    private static IOptionsMonitor<ApplicationOptions> ApplicationOptions(string storagePath) =>
        new ServiceCollection().Configure<ApplicationOptions>(o => o.CommonAppDataStoragePath = storagePath)
            .BuildServiceProvider().GetRequiredService<IOptionsMonitor<ApplicationOptions>>();

    [Fact]
    public void DownloadSavesTheApplianceFileAndKeepsNoErrorAnswer()
    {
        using var listener = new System.Net.HttpListener();
        // Random.Next excludes its upper bound, so the port falls between 40000 and 49999.
        var port = Random.Shared.Next(40000, 50000);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                System.Net.HttpListenerContext context;
                // GetContextAsync throws once the listener is stopped or disposed at the end of
                // the test, which ends this loop.
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                // Only /appliance.ova succeeds. Any other path gets a 404 that still carries a
                // body, so the action must reject the answer because of its status code.
                context.Response.StatusCode = context.Request.Url!.AbsolutePath == "/appliance.ova" ? 200 : 404;
                await context.Response.OutputStream.WriteAsync("vm"u8.ToArray());
                context.Response.Close();
            }
        });
        var action = new DownloadApplianceFile(ApplicationOptions(folder));
        // The local name has no folder, and the action is built with the storage path set to the
        // test folder, where the file is expected to land.
        void Download(string name) => action.Apply(new SetupContext(new ConvergeRequest(), new TestRuntime
        {
            ApplianceDownloadUrl = $"http://127.0.0.1:{port}/{name}",
            ApplianceLocalFilePath = name,
        }, Scanner), (_, _) => { }, new CancellationTokenSource());

        Download("appliance.ova");
        Assert.Equal("vm", File.ReadAllText(Path.Combine(folder, "appliance.ova")));

        Assert.ThrowsAny<Exception>(() => Download("missing.ova"));
        // A failed download must not leave the 404 body behind as a file.
        Assert.False(File.Exists(Path.Combine(folder, "missing.ova")));
    }

    [Fact]
    public void UnpackZipAndTarExtractTheArchiveToTheDecompressionPath()
    {
        var zip = Path.Combine(folder, "dalvitec-hyperv.zip");
        ZipFile.CreateFromDirectory(ArchiveSource(), zip);
        Unpack(new UnpackZipApplianceFile(ApplicationOptions(folder)), ApplianceRuntimeType.HYPERV, "dalvitec-hyperv.zip");

        var source = ArchiveSource();
        // Ustar entries are named by their path relative to the source folder, so vm/disk.img
        // keeps its vm folder inside the archive.
        using (var tar = new TarWriter(File.Create(Path.Combine(folder, "dalvitec-virtualbox.ova")), TarEntryFormat.Ustar, leaveOpen: false))
        {
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                tar.WriteEntry(file, Path.GetRelativePath(source, file));
        }
        Unpack(new UnpackTarApplianceFile(ApplicationOptions(folder)), ApplianceRuntimeType.VIRTUALBOX, "dalvitec-virtualbox.ova");
    }
}
