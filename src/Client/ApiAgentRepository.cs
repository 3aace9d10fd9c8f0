using System.Collections.Generic;
using System.Threading.Tasks;
using Monitor.Agent.Services;
using Monitor.Client.ServerInformation;
using Monitor.Shared.ServerInformation;

namespace Monitor.Client;

/// <summary>The monitor's agent API.</summary>
public class ApiAgentRepository
{
    private readonly ResilientApiConnection _connection;

    public ApiAgentRepository(ResilientApiConnection connection)
    {
        _connection = connection;
    }

    public Task<RegisterResponse> RegisterAsync(string machineName, string secret) =>
        _connection.PostAsync<RegisterRequest, RegisterResponse>("api/agent/register",
            new RegisterRequest(machineName, secret));

    public Task<Server> GetServerAsync() => _connection.GetAsync<Server>("api/agent/server");

    /// <summary>A monitor that has no port checks answers 404.</summary>
    public Task<List<ProbeRequest>> GetProbeAssignmentsAsync() =>
        _connection.GetAsync<List<ProbeRequest>>("api/agent/probes");

    /// <summary>Reads the settings and hands the watched services to the collectors.</summary>
    public async Task HandleSettingsAsync(AgentServices services)
    {
        var settings = await _connection.GetAsync<AgentSettings>("api/agent/settings");
        services.WatchedServices = settings.Services;
    }

    /// <summary>Posts any report to the monitor, under the name of its type.</summary>
    public Task SendAsync<T>(T info) => _connection.PostAsync($"api/agent/{typeof(T).Name}", info);
}
