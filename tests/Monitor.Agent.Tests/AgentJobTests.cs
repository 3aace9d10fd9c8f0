/*
 * Runs the agent end to end against the MonitorServer program that MonitorStub starts in its own
 * process. Program.Main writes the configuration, then AgentClient connects and sends. Each test
 * then reads back what the server stored through GET /reports/{kind}. Every test starts a server
 * on a new port, so only the configuration file and the marker carry over between tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using Monitor.Agent.Connection;
using Monitor.Agent.Services;
using Monitor.Agent.Updating;
using Monitor.Client;
using Monitor.Shared.ServerInformation;
using Xunit;

namespace Monitor.Agent.Tests;

/// <summary>
/// The agent's jobs against the monitor stand-in. They share the agent's configuration file, so they
/// stay in one class, whose tests run one at a time.
/// </summary>
public class AgentJobTests
{
    /// <summary>
    /// This is the path Main writes to, because the tests run from the same base directory.
    /// </summary>
    private static readonly string ConfigurationFile = AgentEnvironment.ConfigurationFile(AppContext.BaseDirectory);
    /// <summary>
    /// The tests expect a successful Connect to create this file for the running build.
    /// </summary>
    private static readonly string Marker = UpdatePaths.ConnectedMarker(AgentBuild.Version);

    private static async Task<AgentClient> Connect(MonitorStub monitor)
    {
        // Writes the configuration as the admin command does. Enrolment succeeds only if "letmein"
        // equals the server's Monitor:Secret setting.
        Assert.Equal(0, await Program.Main(["admin", monitor.Url, "letmein"]));
        // Deleting the marker first means a marker found afterwards comes from this Connect and
        // not from an earlier test.
        if (File.Exists(Marker)) File.Delete(Marker);
        var client = new AgentClient(new AgentServices());
        await client.Connect();
        return client;
    }

    [Fact]
    public async Task AdminThenConnectEnrolsSavesTheKeyWritesTheMarkerAndReportsTheBuild()
    {
        using var monitor = new MonitorStub();
        // The command is missing its secret, so it matches no pattern and returns 1 before
        // anything is written.
        Assert.Equal(1, await Program.Main(["admin", monitor.Url]));

        await Connect(monitor);

        var configuration = ServerConfigurationFile.ReadFromFile(ConfigurationFile);
        Assert.Equal((monitor.Url, "letmein"), (configuration.Monitor, configuration.AgentSecret));
        Assert.NotEmpty(configuration.AgentKey);
        Assert.True(File.Exists(Marker));
        // Report polls until the server has a build report, since OnConnected sends it without
        // being awaited.
        Assert.Equal(AgentBuild.Version, monitor.Report("AgentBuildInfo").GetProperty("version").GetString());
    }

    [Fact]
    public async Task SendInfoReportsAllEightKindsAndTheWatchedServicesToAMonitorWithoutPortChecks()
    {
        // Configuration from the command line sets two watched services. "nothing-such" is a name
        // no machine runs, yet ServiceState still keys it, as false.
        using var monitor = new MonitorStub("--Monitor:Services:0=cron", "--Monitor:Services:1=nothing-such");
        var client = await Connect(monitor);

        await client.SendInfo();

        // Report throws when a kind never arrives, so this loop is itself the assertion. The kinds
        // are type names, because SendAsync posts under typeof(T).Name.
        foreach (var kind in new[] { "Current", "Resource", "Task", "Machine", "Hardware", "Software", "ServiceInventory" })
            monitor.Report(kind + "Info");
        var running = monitor.Report("ServiceStateInfo").GetProperty("running").EnumerateObject();
        Assert.Equal(["cron", "nothing-such"], running.Select(service => service.Name));
    }

    [Fact]
    public async Task PortChecksFindAListeningPortOpenAndAClosedOneRefused()
    {
        // Port 0 lets the system pick a free port, and the listener keeps it open while the probes
        // run.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var open = ((IPEndPoint)listener.LocalEndpoint).Port;
        using var monitor = new MonitorStub(
            "--Monitor:Probes:0:Key=open", "--Monitor:Probes:0:Host=127.0.0.1", $"--Monitor:Probes:0:Port={open}",
            "--Monitor:Probes:1:Key=closed", "--Monitor:Probes:1:Host=127.0.0.1", $"--Monitor:Probes:1:Port={MonitorStub.FreePort()}");
        var client = await Connect(monitor);

        await client.SendInfo();
        listener.Stop();

        var results = monitor.Report("ProbeResultInfo").GetProperty("results").EnumerateArray().ToList();
        // Outcomes are compared as numbers because the JSON options shown write enums as integers.
        Assert.Equal([(int)ProbeOutcome.Open, (int)ProbeOutcome.Refused], results.Select(result => result.GetProperty("outcome").GetInt32()));
        // Only an Open probe carries a connect time; a refused one has null.
        Assert.Equal(JsonValueKind.Number, results[0].GetProperty("connectMilliseconds").ValueKind);
    }

    [Fact]
    public async Task ARefusedKeyLeavesNoMarkerAndStopsTheCycleWhereAFailingCollectorDoesNot()
    {
        using var monitor = new MonitorStub();
        await Connect(monitor);
        (await monitor.Http.PostAsync($"{monitor.Url}/forget", null)).EnsureSuccessStatusCode();
        // The first Connect wrote the marker. Removing it lets the assertion below show that a
        // refused Connect writes none.
        File.Delete(Marker);

        // POST /forget cleared the server's keys, so the saved key now gets 401. It is thrown
        // without retries, since it is not a transport failure.
        var refused = await Assert.ThrowsAsync<MonitorApiException>(() => new AgentClient(new AgentServices()).Connect());
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.False(File.Exists(Marker));

        // "unknown" was never issued, so every send on this connection is refused.
        using var connection = new ResilientAuthApiConnection(monitor.Url, "unknown");
        var repos = new ApiAgentRepository(connection);
        // A default Server gives 60-second intervals, and a collector that has never run is due at
        // once.
        var schedule = CollectorSchedule.From(new Server(), null);
        IScheduledCollector Collector(Func<CurrentInfo> collect) =>
            new ScheduledCollector<CurrentInfo>("Current", SendPolicy.Always, s => s.Ping, collect, (r, i) => r.SendAsync(i));
        // A collector that throws does not make RunCollectors throw, but a refused send in the
        // next call does.
        await AgentClient.RunCollectors([Collector(() => throw new InvalidOperationException())], repos, schedule, DateTime.UtcNow);
        refused = await Assert.ThrowsAsync<MonitorApiException>(() =>
            AgentClient.RunCollectors([Collector(() => new CurrentInfo("", 0))], repos, schedule, DateTime.UtcNow));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }
}
