/*
 * Calls the controller's REST API through Client, using the key of the shared controller fixture,
 * and checks the results against that fixture's recorded state. The tests cover the session URL,
 * the ready check, the combined status and instance imports. Failures are provoked with a wrong
 * key, a port that accepts connections but never answers, an address where nothing listens, jobs
 * held in "pending", and an instance id that is already taken.
 */
using System.Net;
using System.Net.Sockets;
using Dalvitec.OPC.RestClient;
using Xunit;

namespace Dalvitec.Tests.RestClient;

[Collection("Machine")]
public class RestClientTests
{
    private readonly ControllerFixture controller;
    private readonly Client client = new("127.0.0.1", ControllerFixture.Key);

    public RestClientTests(ControllerFixture controller) => this.controller = controller;

    [Fact]
    public void SessionUrlSkipsFirstRunAndFallsBackToTheBaseUrl()
    {
        var url = new Uri(client.GenerateSessionUrl());

        Assert.Equal("/login", url.AbsolutePath);
        Assert.Contains("skip-first-run=1", url.Query);
        Assert.Contains("token=", url.Query);
        // With a wrong key, no session URL is built, and the bare base URL on port 29443 is
        // returned instead.
        Assert.Equal("https://127.0.0.1:29443/", new Client("127.0.0.1", "wrong-key").GenerateSessionUrl());
    }

    [Fact]
    public void ReadyStatusIsTrueFromTheControllerAndFalseWhenNothingAnswers()
    {
        Assert.True(client.GetReadyStatus());

        var silent = new TcpListener(IPAddress.Parse("127.0.0.2"), 29443);
        silent.Start();
        try
        {
            Assert.False(new Client("127.0.0.2", ControllerFixture.Key).GetReadyStatus());
            Assert.False(new Client("127.0.0.3", ControllerFixture.Key).GetReadyStatus());
        }
        finally
        {
            silent.Stop();
        }
    }

    [Fact]
    public async Task CombinedStatusReadsStatusProblemsAndInstances()
    {
        // As LaunchAppliance does, the controller is first awaited with the ready check's 5 s;
        // a first TLS connection here can outlast the 500 ms that status calls allow.
        Assert.True(client.GetReadyStatus());
        var status = await client.GetCombinedStatus();

        Assert.Equal("ok", status.Status);
        Assert.Equal(controller.State.ProblemCount, status.ProblemCount);
        Assert.Equal("https://127.0.0.1:29443/helpdesk/help", status.Instances["helpdesk"].Help_Centre);
        Assert.Equal("https://127.0.0.1:29443/helpdesk/agent", status.Instances["helpdesk"].Agent_App);
        // A wrong key makes the combined status come back null instead of throwing.
        Assert.Null(await new Client("127.0.0.1", "wrong-key").GetCombinedStatus());
    }

    [Fact]
    public void ImportUploadsTheFileWithProgressAndStartsIt()
    {
        var file = Path.GetTempFileName();
        // A 4 MiB file of zeros; upload progress is expected in four steps of 25 percent.
        File.WriteAllBytes(file, new byte[4 * 1024 * 1024]);
        var instanceId = "imported-" + Guid.NewGuid().ToString("N")[..6];
        var importId = client.GenerateImportId();
        var import = client.ImportInstance(importId, instanceId, file);
        var progress = new List<double>();
        import.UploadProgress += progress.Add;
        var messages = new List<string>();
        import.ImportProgress += messages.Add;

        Assert.True(import.Start());

        Assert.Equal(new double[] { 25, 50, 75, 100 }, progress);
        Assert.Equal("success", import.Status);
        Assert.Equal("Import status: success", messages.Last());
        Assert.Contains(instanceId, client.GetInstances().Instances.Keys);
        // The controller's upload offset must reach the full file length, proving the whole file
        // arrived.
        Assert.Equal(new FileInfo(file).Length, controller.State.Uploads.Values.Single(u => u.ImportId == importId).Offset);
    }

    [Fact]
    public async Task ImportStillPendingAfterItsTimeoutFails()
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "backup");
        var import = client.ImportInstance(client.GenerateImportId(), "pending-" + Guid.NewGuid().ToString("N")[..6], file);

        var start = Task.Run(import.Start);
        while (!start.IsCompleted)
        {
            // Every 50 ms, until Start returns, every known job is forced back to "pending", so
            // the import never finishes and Start must give up.
            foreach (var job in controller.State.Jobs.Keys)
            {
                controller.State.Jobs[job] = "pending";
            }
            await Task.Delay(50);
        }

        Assert.False(await start);
    }

    [Fact]
    public void RefusedImportStartLogsTheControllersErrorsAndFails()
    {
        var logs = LogCollector.Install();
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "backup");

        // "helpdesk" is an instance the controller already has, so starting the import is refused.
        var import = client.ImportInstance(client.GenerateImportId(), "helpdesk", file);

        Assert.False(import.Start());
        Assert.Contains(logs.Messages.ToList(), m => m.Contains("Instance import failed: The import could not be started.")
            && m.Contains("The instance id is missing or already taken."));
    }
}
