using Dalvitec.OPC.Appliance;
using Dalvitec.OPC.Appliance.Contracts;
using Dalvitec.OPC.Configuration;
using Dalvitec.OPC.Configuration.Options;
using Dalvitec.OPC.ManagementService.Appliance.Contracts;
using Dalvitec.OPC.ManagementService.BroadcasterChannel.Contracts;
using Dalvitec.OPC.RestClient;
using Dalvitec.OPC.RestClient.Contracts;
using Dalvitec.OPC.RestClient.Models.Controller;
using Dalvitec.OPC.RestClient.Models.Instance;
using Microsoft.Extensions.Options;
using Serilog;

namespace Dalvitec.OPC.ManagementService.Appliance;

/// <summary>
/// Polls the appliance machine and its controller on a background loop and raises Broadcast only
/// when machine state, controller state, problem count or the set of instance keys changes.
/// </summary>
public class StatusChecker : IStatusChecker, IBroadcastable<ApplianceStatus>
{
    public event IBroadcastable<ApplianceStatus>.BroadcastHandler? Broadcast;

    private const int SHORT_STATUS_CHECK_INTERVAL_MS = 1000;
    private const int LONG_STATUS_CHECK_INTERVAL_MS = 30000;

    /// <summary>
    /// Starts at the long interval, so until a subscriber arrives the loop sleeps 30000 ms between
    /// checks.
    /// </summary>
    private int StatusCheckPollTime { get; set; } = LONG_STATUS_CHECK_INTERVAL_MS;

    private readonly IClientFactory clientFactory;
    private readonly IOptionsMonitor<NetworkOptions> networkOptions;
    private readonly IApplianceRuntimeFactory applianceRuntimeFactory;
    private readonly IOptionsMonitor<ApplianceOptions> applianceOptions;
    
    private CancellationTokenSource? cts;

    /// <summary>
    /// Starts unset, so the loop blocks until both option sets have been validated as usable; the
    /// constructor sets it at once when the current values are already valid.
    /// </summary>
    private readonly ManualResetEvent configLock = new ManualResetEvent(false);
    /// <summary>
    /// Starts set, so checks run until PauseChecks resets it.
    /// </summary>
    private readonly ManualResetEvent checkLock = new ManualResetEvent(true);

    private ApplianceMachineState? lastMachineState;
    private OPCState? latestOpcStatus;
    private int latestProblemCount = 0;

    private IDictionary<string, InstanceItem>? lastInstanceList;

    private bool networkOptionsValid;
    private bool applianceOptionsValid;

    private IDisposable? networkOptionsListener;
    private IDisposable? applianceOptionsListener;
    
    /// <summary>
    /// Unsigned, so a SubscriberRemoved without a matching SubscriberAdded wraps to uint.MaxValue
    /// and the interval would then never return to the long one.
    /// </summary>
    private uint subscribers;
    
    public StatusChecker(
        IOptionsMonitor<ApplianceOptions> applianceOptions,
        IOptionsMonitor<NetworkOptions> networkOptions,
        IApplianceRuntimeFactory applianceRuntimeFactory,
        IClientFactory clientFactory)
    {
        this.clientFactory = clientFactory;
        this.networkOptions = networkOptions;
        this.applianceOptions = applianceOptions;
        this.applianceRuntimeFactory = applianceRuntimeFactory;

        // The change listeners are kept so Dispose can detach them; without that, option changes
        // would keep calling into a disposed checker.
        networkOptionsListener = this.networkOptions.OnChange(options =>
        {
            ValidateNetworkOptions(options);
        });
        
        applianceOptionsListener = this.applianceOptions.OnChange(options =>
        {
            ValidateApplianceOptions(options);
        });

        // Validated once up front because OnChange only fires on later changes.
        ValidateNetworkOptions(this.networkOptions.CurrentValue);
        ValidateApplianceOptions(this.applianceOptions.CurrentValue);
    }

    public void Dispose()
    {
        networkOptionsListener?.Dispose();
        applianceOptionsListener?.Dispose();
        
        Stop();
    }

    public void SubscriberAdded()
    {
        // Each new subscriber switches to the 1000 ms interval; the long interval comes back only
        // when the count reaches zero.
        subscribers++;
        ApplyFrequentPolling();
    }

    public void SubscriberRemoved()
    {
        subscribers--;
        if (subscribers == 0)
        {
            ApplyInfrequentPolling();
        }
    }

    public void ApplyFrequentPolling()
    {
        this.StatusCheckPollTime = SHORT_STATUS_CHECK_INTERVAL_MS;
    }

    public void ApplyInfrequentPolling()
    {        
        this.StatusCheckPollTime = LONG_STATUS_CHECK_INTERVAL_MS;
    }

   
    public void PauseChecks()
    {
        this.checkLock.Reset();
    }

    public void ResumeChecks()
    {
        this.checkLock.Set();
    }

    public void Stop()
    {
        Log.Information("Stopping status checker");
        // Cancellation is seen only at the loop condition, so a loop sleeping or blocked on a
        // reset event finishes that wait first.
        this.cts?.Cancel();
    }

    public Task RunAsync()
    {
        return Task.Run(async () =>
        {
            // The source is created inside the task, so a Stop called before the task has started
            // finds it null and does nothing.
            this.cts = new CancellationTokenSource();

            // Blocks while options are invalid or checks are paused; both events are rechecked on
            // every pass, before the cancellation test.
            while (this.configLock.WaitOne() &&
                   this.checkLock.WaitOne() &&
                   this.cts != null && 
                   !this.cts.IsCancellationRequested)
            {
                try
                {
                    // Get our current appliance machine.
                    ApplianceMachineState machineState = ApplianceMachineState.UNKNOWN;

                    var notify = false;
                    IClient? client = null;
                    // Stays empty unless the machine is running, and then no controller client is
                    // built.
                    var ip = string.Empty;

                    IApplianceRuntime? runtime = applianceRuntimeFactory.Runtime;
                    IApplianceMachine? machine = runtime?.DefaultMachine;
                    if (machine != null)
                    {
                        // Get the current state, which may or may not be accurate.
                        machineState = machine.State;
                    }

                    // This step is mainly to detect the initial state of the machine since the status may not have been checked until now.
                    notify = CheckApplianceState(machineState);

                    // If machine is running
                    if (machineState == ApplianceMachineState.RUNNING)
                    {
                        // Get machine ip.
                        IApplianceRuntimeNetwork? network = runtime.GetNetwork(networkOptions.CurrentValue.NetworkMode);
                        // An empty address means no lease yet; controller polling is skipped and
                        // only the machine state can trigger a notification.
                        ip = network.GetMachineExternalIP(machine);

                        // if the machine is in an IP leased state.
                        if (!string.IsNullOrEmpty(ip))
                        {
                            // build a client.
                            client = clientFactory.Create(ip, applianceOptions.CurrentValue.Secret);

                            // fire a notification to the server if our status has changed.
                            bool opcStatusChanged = await PollOPCStatus(client);

                            // Either source of change is enough to broadcast one combined status.
                            notify = opcStatusChanged || notify;
                        }
                    }

                    if (notify)
                    {
                        var expectedOPCState = this.latestOpcStatus ?? OPCState.UNKNOWN;
                        // Carries the cached controller values, so a pass that could not reach the
                        // controller still reports the last known state, count and instances.
                        var applianceStatus = new ApplianceStatus(machineState, expectedOPCState, (uint)this.latestProblemCount, this.lastInstanceList);
                        Broadcast?.Invoke(applianceStatus);                   
                    }

                    // A blocking sleep, so the interval set when the sleep began applies;
                    // switching to frequent polling takes effect only after the current wait ends.
                    Thread.Sleep(this.StatusCheckPollTime);
                }
                catch (Exception e)
                {
                    Log.Error(e, $"Exception thrown during appliance status check");
                    // A failed check is logged and the next one follows after the poll interval.
                    Thread.Sleep(this.StatusCheckPollTime);
                }
            }
        });
    }

    private bool CheckApplianceState(ApplianceMachineState machineState)
    {
        var result = false;

        // Comparing against a nullable field makes the first call always report a change,
        // including for UNKNOWN.
        if (this.lastMachineState != machineState)
        {
            this.lastMachineState = machineState;

            var message = $"New machine state: {machineState.ToString()}.";
            Log.Information(message);
            result = true;
        }

        return result;
    }

    /// <summary>
    /// Polls the OPC for HTTP based status.
    /// </summary>
    /// <param name="client">The http client to make the request to the OPC.</param>
    private async Task<bool> PollOPCStatus(IClient client)
    {
        var result = false;

        // A null combined status leaves the cached controller state and instances untouched and
        // reports no change.
        if (client != null)
        {
            // as long as the client is even available start checking the instances and controller.
            if (await client.GetCombinedStatus() is {} combinedStatus)
            {       
                // The "|| result" sits after each call so both checks always run and both caches
                // are always refreshed.
                result = CheckOPCState(combinedStatus.Status, combinedStatus.ProblemCount) || result;
                result = RefreshInstanceList(combinedStatus.Instances) || result;
            }
        }

        return result;
    }

    /// <summary>
    /// CheckOPCState performs work that is both business rule logic and used to establish state.
    /// </summary>
    /// <param name="opcStatus">Status from the OPC controller</param>
    /// <param name="problemCount">The total number of problems.</param>
    private bool CheckOPCState(string opcStatus, int problemCount)
    {
        Log.Debug("Checking OPC status");

        var result = false;

        // Any other text, including null, maps to UNKNOWN.
        OPCState state = opcStatus switch
        {
            "ok" => OPCState.AVAILABLE_OK,
            "warning" => OPCState.AVAILABLE_WARNING,
            "error" => OPCState.AVAILABLE_ERROR,
            _ => OPCState.UNKNOWN,
        };

        // A change in problem count alone is enough to notify, even when the state is the same.
        if (this.latestOpcStatus != state || this.latestProblemCount != problemCount)
        {
            Log.Debug("OPC status or problem count changed");

            // Greenlight the server to be notified.
            var message = (opcStatus != null) ? $"New OPC status: {opcStatus} with {problemCount} problems." : $"New OPC status: Unknown";
            Log.Information(message);
            result = true;
        }

        // cache state and count.
        this.latestOpcStatus = state;
        this.latestProblemCount = problemCount;

        return result;
    }

    private bool RefreshInstanceList(IDictionary<string, InstanceItem> instances)
    {
        var result = false;

        try
        {
            Log.Debug("Checking OPC instances");

            // Only interested in the difference between the current and previous known list.
            IEnumerable<string>? dif = null;
            // On the first list there is nothing to compare against, so no port forwarding is done
            // on that pass.
            if (this.lastInstanceList != null)
            {
                // Check to see if we have actual differences.
                var current = instances.Keys;
                var previous = this.lastInstanceList.Keys;

                // Keys can be added or removed which means there IS a difference.
                dif = previous.Except(current).Union(current.Except(previous));

                // Forwarding is reapplied on every poll in NAT mode, not only when the keys
                // differ.
                if (networkOptions.CurrentValue.NetworkMode == NetworkMode.NAT)
                {
                    ConvergePortForwardRules(instances);
                }
            }

            // Check to see that the item in question changed that we care about.
            // That is, the previous list is null or there is a difference.
            if (this.lastInstanceList == null || (dif != null && dif.Count() > 0))
            {
                Log.Debug("OPC instances changed");

                string message = this.lastInstanceList != null ?
                    $"{dif?.Count()} instance(s) changed." :
                    "Initial instance list declared.";

                Log.Information(message);

                result = true;
            }
        }
        catch (Exception e)
        {
            // A failure here still falls through to cache the new list, so the next pass compares
            // against it.
            Log.Error(e, "Failed to retrieve OPC instance list without exception");
        }

        // Cached even after a failure, so a change seen only on this pass is not reported again.
        this.lastInstanceList = instances;

        return result;
    }

    private void ConvergePortForwardRules(IDictionary<string, InstanceItem> instances)
    {
        // As long as we're in the NAT network mode, forward all desired ports.
        IApplianceRuntimeNetwork? network = this.applianceRuntimeFactory.Runtime.GetNetwork(networkOptions.CurrentValue.NetworkMode);
        // Forwarding happens only when the NAT-mode network exposes port mapping; otherwise
        // nothing is mapped.
        if (network is IApplianceRuntimeHostOnlyNetwork nat)
        {
            // Controller ports.
            List<ushort> ports = new List<ushort>()
            {
                80, // Http to controller nginx.
                443, // Https to controller nginx.
                29443 // admin to controller nginx.
            };

            // Get the http, https ports from all instance definitions.
            foreach (var item in instances)
            {
                // Instance ports are added without removing duplicates, so a port shared with the
                // controller list can appear twice.
                ports.Add(item.Value.Http_Port);
                ports.Add(item.Value.Https_Port);
            }

            IApplianceMachine machine = this.applianceRuntimeFactory.Runtime.DefaultMachine;

            // This is idempotent.
            nat.MapPorts(machine, ports);
        }
    }

    private void ValidateNetworkOptions(NetworkOptions options)
    {
        // Default strategy.
        if (options.IPAllocationStrategy == IPAllocationStrategy.DHCP)
        {
            // Only DHCP and STATIC count as valid; any other strategy pauses the checks.
            networkOptionsValid = true;
        }
        else if (options.IPAllocationStrategy == IPAllocationStrategy.STATIC)
        {
            networkOptionsValid = true;
        }
        else
        {
            networkOptionsValid = false;
        }

        CheckOptionsValidity();
    }

    private void ValidateApplianceOptions(ApplianceOptions options)
    {
        // Requires a non-empty name and a known runtime type.
        applianceOptionsValid = !string.IsNullOrEmpty(options.Name) && (options.RuntimeType != ApplianceRuntimeType.UNKNOWN);
        CheckOptionsValidity();
    }

    /// <summary>
    /// Checks run only while both option sets are valid; either one turning invalid pauses the loop
    /// at its next pass.
    /// </summary>
    private void CheckOptionsValidity()
    {
        if (networkOptionsValid == true && applianceOptionsValid == true)
        {
            Log.Information("Both network and appliance options valid. Resuming status checks.");
            this.configLock.Set();
        }
        else
        {
            Log.Information("Either network and appliance options invalid. Pausing status checks.");
            this.configLock.Reset();
        }
    }
}
