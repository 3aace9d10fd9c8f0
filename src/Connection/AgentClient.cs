/*
 * Connects this agent to its monitor server and sends the machine's information on each cycle.
 * Connect must run first: it loads the configuration file, finds the monitor from that file or
 * from a DNS lookup, and enrols for an agent key when none is stored. It then reports the running
 * build once a call with that key has succeeded. SendInfo reuses the same configuration and the
 * cached repository. It refreshes settings and port-check assignments when needed, then runs every
 * collector and the probe runner against one schedule and one timestamp. An unauthorized answer is
 * rethrown to the caller, while any other collector or probe failure is logged and retried on the
 * next cycle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Net;
using Monitor.Agent.Probes;
using Monitor.Agent.Services;
using Monitor.Agent.Updating;
using Monitor.Client;
using Monitor.Client.ServerInformation;
using Monitor.Shared.ServerInformation;
using Serilog;
using System.IO;

namespace Monitor.Agent.Connection;

public class AgentClient
{
    private readonly AgentServices _services;
    private readonly IReadOnlyList<IScheduledCollector> _collectors;
    /// <summary>
    /// Connect replaces this value, and SendInfo reads Monitor and AgentKey from it. Calling
    /// SendInfo before Connect therefore uses a default-constructed configuration.
    /// </summary>
    private ServerConfigurationFile _configuration = new();
    private string _configurationFile = string.Empty;
    /// <summary>
    /// Dns.GetHostName supplies the target host for probes flagged ThisHost, read each time such a
    /// probe is checked.
    /// </summary>
    private readonly ProbeRunner _probes = new(new PortProber(null), Dns.GetHostName);
    private readonly UpdateCoordinator _updates = new();
    /// <summary>
    /// Null until the first settings read in SendInfo; being null is what forces that read on the
    /// first cycle.
    /// </summary>
    private DateTime? _lastServerReadUtc;
    /// <summary>
    /// Limits the "not supported" message to once per stretch of 404 answers; a successful read
    /// clears it, so a later 404 is logged again.
    /// </summary>
    private bool _probesUnsupportedLogged;
    /// <summary>
    /// These four fields are the cache kept by Agent: the live connection and repository plus the
    /// monitor URL and key they were built for.
    /// </summary>
    private ResilientAuthApiConnection? _connection;
    private ApiAgentRepository? _agent;
    private string _agentUrl = string.Empty;
    private string _agentKey = string.Empty;

    public string AgentDirectory { get; private set; } = string.Empty;
    public string MonitorUrl { get; private set; }

    public string MachineName { get; init; }

    public Server Server { get; protected set; } = new();

    public bool Connected { get; protected set; }

    /// <summary>The time between ticks - the shortest interval any collector asks for.</summary>
    public TimeSpan Tick => CollectorSchedule.From(Server, _probes.ShortestInterval).Tick;

    internal AgentClient(AgentServices services, string? monitorUrl = null)
    {
        _services = services;
        MonitorUrl = monitorUrl ?? "";
        MachineName = Environment.MachineName;

        // Each collector gets a name, a send policy, a selector that picks its interval from the
        // schedule, the service that gathers the data, and the send call. The four status
        // collectors and ServiceInventory use the Ping interval, while Hardware and Software use
        // Inventory.
        _collectors = new IScheduledCollector[]
        {
            new ScheduledCollector<CurrentInfo>("Current", SendPolicy.Always,
                s => s.Ping, services.Current, (r, i) => r.SendAsync(i)),
            new ScheduledCollector<ResourceInfo>("Resource", SendPolicy.Always,
                s => s.Ping, services.Resource, (r, i) => r.SendAsync(i)),
            new ScheduledCollector<TaskInfo>("Task", SendPolicy.Always,
                s => s.Ping, services.Task, (r, i) => r.SendAsync(i)),
            new ScheduledCollector<MachineInfo>("Machine", SendPolicy.Always,
                s => s.Ping, services.Machine, (r, i) => r.SendAsync(i)),
            new ScheduledCollector<HardwareInfo>("Hardware", SendPolicy.OnChange,
                s => s.Inventory, services.Hardware, (r, i) => r.SendAsync(i)),
            new ScheduledCollector<SoftwareInfo>("Software", SendPolicy.OnChange,
                s => s.Inventory, services.Software, (r, i) => r.SendAsync(i)),
            new ScheduledCollector<ServiceInventoryInfo>("ServiceInventory", SendPolicy.OnChange,
                s => s.Ping, services.ServiceInventory, (r, i) => r.SendAsync(i)),
            new ScheduledCollector<ServiceStateInfo>("ServiceState", SendPolicy.OnChange,
                s => s.ServiceState, services.ServiceState, (r, i) => r.SendAsync(i)),
        };

        // Collectors whose Available is false are reported in one warning at construction, not
        // once per cycle.
        var unavailable = _collectors
            .Where(collector => !collector.Available)
            .Select(collector => collector.Name)
            .ToList();
        if (unavailable.Count > 0)
            Log.Warning("This platform has no collector for: {Types} - they will not be reported",
                string.Join(", ", unavailable));
    }

    public async Task Connect()
    {
        // LoadConfiguration never throws here. A missing or unreadable file yields a fresh
        // configuration with no key, which leads to enrolment below.
        AgentDirectory = AppContext.BaseDirectory;
        _configurationFile = AgentEnvironment.ConfigurationFile(AgentDirectory);
        _configuration = LoadConfiguration(_configurationFile);

        //// Getting the monitor name
        if (string.IsNullOrEmpty(_configuration.Monitor))
        {
            //// Resolving it from DNS
            var monitorUrl = await ResolveMonitorByDns();
            if (!string.IsNullOrEmpty(monitorUrl))
            {
                // The DNS result is set only in memory. It reaches the file only when Enrol runs
                // below and saves this same configuration object.
                _configuration.Monitor = monitorUrl;
                MonitorUrl = monitorUrl;
            }
            else
            {
                Log.Warning("Dns fail to resolve monitor.  Please either use command 'MonitorAgent account <monitorurl>' or 'MonitorAgent admin <monitorurl> <secret> to find your monitor. ");
            }
        }
        else
        {
            MonitorUrl = _configuration.Monitor;
        }

        // Enrol writes the new key to the file. The file is read back afterwards so the in-memory
        // configuration matches what was saved.
        if (string.IsNullOrEmpty(_configuration.AgentKey))
        {
            //// Get the key and update the configuration. This occurs when admin install has occured instead of account.json
            await Enrol(_configuration);

            //// refresh configuration
            _configuration = LoadConfiguration(_configurationFile);
        }

        Log.Information($"Connection established to {UrlReader.GetHostNameFromUrl(_configuration.Monitor)}");
        Connected = true;

        // Report the build ONLY once authenticated - it is what advances the rollback trial
        var repos = Agent(_configuration.Monitor, _configuration.AgentKey);
        // This is the first call made with the agent key, so the connected marker and the update
        // coordinator are only reached after authentication succeeds. The server's AgentBeat is
        // passed to the coordinator.
        var server = await repos.GetServerAsync();
        WriteConnectedMarker();
        _updates.OnConnected(AgentBuild.Version, server.AgentBeat, repos.SendAsync);
    }

    public async Task SendInfo()
    {
        // Agent returns the cached repository unless the monitor URL or key has changed since the
        // last call.
        var repos = Agent(_configuration.Monitor, _configuration.AgentKey);
        var serverInfo = await repos.GetServerAsync();

        // The server's settings and port checks are read on the first cycle and whenever
        // the server asks for it.
        var now = DateTime.UtcNow;
        // Settings and port checks are read when the server sets CheckSettings, or on the first
        // cycle while _lastServerReadUtc is still null.
        if (serverInfo.CheckSettings || _lastServerReadUtc == null)
        {
            await repos.HandleSettingsAsync(_services);
            await RefreshProbes(repos);
            _lastServerReadUtc = now;
        }

        // The server is fetched again so that Server and the schedule are built from its state
        // after the settings step.
        serverInfo = await repos.GetServerAsync();
        Server = serverInfo;

        // The schedule merges the server's intervals with the shortest probe interval. The same
        // now is passed on, so collectors and probes judge due-ness against one instant.
        var schedule = CollectorSchedule.From(serverInfo, _probes.ShortestInterval);
        await RunCollectors(_collectors, repos, schedule, now);
        await RunProbes(repos, schedule, now);
    }

    /// <summary>
    /// Matches a 401 whether it arrives as the monitor client's exception or as a plain
    /// HttpRequestException.
    /// </summary>
    private static bool IsUnauthorized(Exception exception) =>
        exception is MonitorApiException { StatusCode: HttpStatusCode.Unauthorized }
        or HttpRequestException { StatusCode: HttpStatusCode.Unauthorized };

    /// <summary>
    /// Runs each collector in turn; a collector that fails does not stop the others.
    /// </summary>
    internal static async Task RunCollectors(IEnumerable<IScheduledCollector> collectors,
        ApiAgentRepository repos, CollectorSchedule schedule, DateTime nowUtc)
    {
        foreach (var collector in collectors)
            await RunGuarded(collector, repos, schedule, nowUtc);
    }

    /// <summary>
    /// The unauthorized filter is tested first, so a revoked key escapes and every other exception
    /// is caught below.
    /// </summary>
    private static async Task RunGuarded(IScheduledCollector collector, ApiAgentRepository repos, CollectorSchedule schedule, DateTime nowUtc)
    {
        try
        {
            await collector.RunAsync(repos, schedule, nowUtc);
        }
        catch (Exception exception) when (IsUnauthorized(exception))
        {
            // A revoked key is not a bad payload - let it stop the agent, which re-enrols
            throw;
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Sending {Collector} failed this cycle - retrying on the next cycle", collector.Name);
        }
    }

    /// <summary>
    /// Runs the checks and sends the result, when one is due.
    /// </summary>
    private async Task RunProbes(ApiAgentRepository repos, CollectorSchedule schedule, DateTime nowUtc)
    {
        try
        {
            // Null means nothing was due or nothing needs sending. Sent is called only after
            // SendAsync succeeds, so a failed send leaves the old signature in place and the
            // results are offered again next cycle.
            var result = await _probes.RunAsync(schedule, nowUtc);
            if (result == null) return;
            await repos.SendAsync(result);
            _probes.Sent(nowUtc);
        }
        catch (Exception exception) when (IsUnauthorized(exception))
        {
            // A revoked key is not a probe problem - let it stop the agent, which re-enrols
            throw;
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Port checks failed this cycle - skipping them");
        }
    }

    /// <summary>
    /// Reads the server's port checks. A monitor server that predates port checks answers 404.
    /// </summary>
    private async Task RefreshProbes(ApiAgentRepository repos)
    {
        try
        {
            // Assign replaces the whole request list, and a successful read re-arms the one-time
            // 404 message.
            _probes.Assign(await repos.GetProbeAssignmentsAsync());
            _probesUnsupportedLogged = false;
        }
        catch (MonitorApiException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
        {
            // An older server answers 404 on every settings refresh, so the flag keeps this to a
            // single log line.
            if (!_probesUnsupportedLogged)
            {
                _probesUnsupportedLogged = true;
                Log.Information("This monitor server does not accept port checks - the monitored services collector is not available");
            }
        }
        catch (Exception exception)
        {
            // Any other failure leaves the previously assigned probes in place.
            Log.Warning(exception, "Could not read this server's port checks");
        }
    }

    private async Task Enrol(ServerConfigurationFile configuration)
    {
        Log.Information("Enrolling {MachineName} with {Monitor}", MachineName, configuration.Monitor);

        // Registration uses an unauthenticated connection, disposed when Enrol returns. It sends
        // the machine name and agent secret and receives the server id and key.
        using var connection = new ResilientApiConnection(configuration.Monitor);
        var repos = new ApiAgentRepository(connection);
        var response = await repos.RegisterAsync(MachineName, configuration.AgentSecret);

        configuration.ServerId = response.ServerId;
        configuration.AgentKey = response.AgentKey;
        // Saving to _configurationFile is what lets Connect pick up the key when it reloads the
        // file.
        configuration.SaveToFile(_configurationFile);
        Log.Information("Enrolled as server {ServerId}", response.ServerId);
    }

    /// <summary>
    /// Reuses the repository while the monitor and key do not change. The key only changes
    /// when the server is re-enrolled, and a new connection must then be created.
    /// </summary>
    private ApiAgentRepository Agent(string monitorUrl, string agentKey)
    {
        // The cache stays valid only while both the URL and the key match. A re-enrolment changes
        // the key and forces a new connection here.
        if (_agent != null && _agentUrl == monitorUrl && _agentKey == agentKey)
            return _agent;

        // The previous connection is disposed before it is replaced, so only one authenticated
        // connection is kept open.
        _connection?.Dispose();
        _connection = new ResilientAuthApiConnection(monitorUrl, agentKey);
        _agentUrl = monitorUrl;
        _agentKey = agentKey;
        return _agent = new ApiAgentRepository(_connection);
    }
    private static ServerConfigurationFile LoadConfiguration(string fullFileName)
    {
        if (!File.Exists(fullFileName))
        {
            Log.Information("No configuration file - this agent has not enrolled yet");
            return new ServerConfigurationFile();
        }

        try
        {
            var configuration = ServerConfigurationFile.ReadFromFile(fullFileName);
            Log.Information("Loaded {FileName}", fullFileName);
            return configuration;
        }
        catch (Exception exception)
        {
            // A corrupt file is treated like a missing one, so the agent enrols again and
            // overwrites it.
            Log.Warning(exception, "Could not read {FileName} - enrolling again", fullFileName);
            return new ServerConfigurationFile();
        }
    }

    /// <summary>
    /// Proves THIS build started and authenticated.
    /// </summary>
    private static void WriteConnectedMarker()
    {
        try
        {
            // The marker path depends on the build version, and the file holds the UTC time in
            // round-trip "o" format. A failure is only logged, and Connect still goes on to notify
            // the update coordinator.
            var path = UpdatePaths.ConnectedMarker(AgentBuild.Version);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, DateTime.UtcNow.ToString("o"));
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Could not write the connected marker");
        }
    }

    private static async Task<string> ResolveMonitorByDns()
    {
        try
        {
            // This looks up the host named "monitor" and returns the canonical host name from the
            // entry, not an address.
            var hostEntry = await Dns.GetHostEntryAsync("monitor");
            Log.Information("Found monitor via DNS: {HostName}", hostEntry.HostName);
            return hostEntry.HostName;
        }
        catch (System.Net.Sockets.SocketException sx)
        {
            // HostNotFound gets its own message; other socket errors include the exception text.
            // Every failure path returns an empty string, which Connect reports.
            Log.Warning(sx.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound
                ? "No dns entry found for monitor"
                : "Unknown DNS error: " + sx.Message);
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "DNS lookup for monitor failed");
        }

        return string.Empty;
    }
}
