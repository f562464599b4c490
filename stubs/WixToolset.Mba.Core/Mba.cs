// STAND-IN for WixToolset.Mba.Core, the managed API of the WiX Burn engine, which is a host
// program not to be had here and whose package is not served: the members the bootstrapper
// application calls. The engine loads the factory, creates the application with itself and the
// command line, starts it, and raises its events as detection, planning and applying go on; none
// of that runs here.
namespace WixToolset.Mba.Core;

public enum LaunchAction { Unknown, Help, Layout, Uninstall, Cache, Install, Modify, Repair, UpdateReplace, UpdateReplaceEmbedded }

public enum Display { Unknown, Embedded, None, Passive, Full }

public enum LogLevel { None, Standard, Verbose, Debug, Error }

public enum RegistrationType { None, InProgress, Full }

public enum RelationType { None, Detect, Upgrade, Addon, Patch, Dependent, Update }

public enum Result { Error = -1, None, Ok, Cancel, Abort, Retry, Ignore, Yes, No, Close, Help, TryAgain, Continue }

public enum InstallMessage { FatalExit, Error = 0x01000000, Warning = 0x02000000, User = 0x03000000, Info = 0x04000000, FilesInUse = 0x05000000, ResolveSource = 0x06000000, OutOfDiskSpace = 0x07000000, ActionStart = 0x08000000, ActionData = 0x09000000, Progress = 0x0A000000, CommonData = 0x0B000000 }

public interface IEngine
{
    void Log(LogLevel level, string message);
    void Detect();
    void Plan(LaunchAction action);
    void Apply(IntPtr hwndParent);
    void Quit(int exitCode);
    string GetVariableString(string name);
    string GetVariableVersion(string name);
    void SetVariableNumeric(string name, long value);
    int CompareVersions(string version1, string version2);
    int SendEmbeddedError(int errorCode, string message, int uiHint);
    int SendEmbeddedProgress(int progressPercentage, int overallPercentage);
}

public interface IBootstrapperCommand
{
    LaunchAction Action { get; }
    Display Display { get; }
}

public interface IBootstrapperApplication
{
    /// <summary>
    /// Called by the engine once the application is created.
    /// </summary>
    void Start();
}

public abstract class BaseBootstrapperApplicationFactory
{
    /// <summary>
    /// Called by the engine when it loads the bootstrapper application.
    /// </summary>
    public IBootstrapperApplication CreateBootstrapperApplication(IEngine engine, IBootstrapperCommand bootstrapperCommand) =>
        Create(engine, bootstrapperCommand);

    protected abstract IBootstrapperApplication Create(IEngine engine, IBootstrapperCommand bootstrapperCommand);
}

/// <summary>
/// Names the factory in the bootstrapper application's assembly; the engine's .NET host finds the
/// factory only through it.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class BootstrapperApplicationFactoryAttribute : Attribute
{
    public BootstrapperApplicationFactoryAttribute(Type bootstrapperApplicationFactoryType) =>
        BootstrapperApplicationFactoryType = bootstrapperApplicationFactoryType;

    public Type BootstrapperApplicationFactoryType { get; }
}

public class ResultEventArgs : EventArgs
{
    public Result Result { get; set; }
}

public class ErrorEventArgs : ResultEventArgs
{
    public int ErrorCode { get; init; }
    public string ErrorMessage { get; init; } = string.Empty;
    public int UIHint { get; init; }
}

public class DetectBeginEventArgs : EventArgs
{
    public RegistrationType RegistrationType { get; init; }
}

public class DetectRelatedBundleEventArgs : EventArgs
{
    public string ProductCode { get; init; } = string.Empty;
    public string BundleTag { get; init; } = string.Empty;
    public RelationType RelationType { get; init; }
    public string Version { get; init; } = string.Empty;
}

public class StatusEventArgs : EventArgs
{
    public int Status { get; init; }
}

public class DetectCompleteEventArgs : StatusEventArgs { }

public class PlanCompleteEventArgs : StatusEventArgs { }

public class ExecuteCompleteEventArgs : StatusEventArgs { }

public class ExecuteProgressEventArgs : EventArgs
{
    public int ProgressPercentage { get; init; }
    public int OverallPercentage { get; init; }
    public bool Cancel { get; set; }
}

public class ExecuteMsiMessageEventArgs : ResultEventArgs
{
    public InstallMessage MessageType { get; init; }
    public IList<string> Data { get; init; } = new List<string>();
}

public abstract class BootstrapperApplication : IBootstrapperApplication
{
    protected readonly IEngine engine;

    protected BootstrapperApplication(IEngine engine)
    {
        this.engine = engine;
    }

    public event EventHandler<ErrorEventArgs>? Error;
    public event EventHandler<DetectBeginEventArgs>? DetectBegin;
    public event EventHandler<DetectRelatedBundleEventArgs>? DetectRelatedBundle;
    public event EventHandler<DetectCompleteEventArgs>? DetectComplete;
    public event EventHandler<PlanCompleteEventArgs>? PlanComplete;
    public event EventHandler<ExecuteMsiMessageEventArgs>? ExecuteMsiMessage;
    public event EventHandler<ExecuteProgressEventArgs>? ExecuteProgress;
    public event EventHandler<ExecuteCompleteEventArgs>? ExecuteComplete;

    public void Start() => Run();

    /// <summary>
    /// The application's own work: it returns when the application is done.
    /// </summary>
    protected abstract void Run();
}
