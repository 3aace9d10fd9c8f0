using System;
using System.IO;
using System.Threading.Tasks;
using Monitor.Shared.ServerInformation;
using Serilog;

namespace Monitor.Agent.Updating;

public static class AgentBuild
{
    /// <summary>This assembly's version.</summary>
    public static string Version { get; } = typeof(AgentBuild).Assembly.GetName().Version!.ToString();
}

public static class UpdatePaths
{
    /// <summary>The file whose presence proves that this version connected.</summary>
    public static string ConnectedMarker(string version) =>
        Path.Combine(AppContext.BaseDirectory, "updates", $"{version}.connected");
}

public sealed class UpdateCoordinator
{
    /// <summary>
    /// Reports the build when the monitor last recorded another one. It is not awaited, so a failed
    /// send is logged rather than thrown.
    /// </summary>
    public async void OnConnected(string version, string? agentBeat, Func<AgentBuildInfo, Task> send)
    {
        if (agentBeat == version) return;
        try
        {
            await send(new AgentBuildInfo(version));
            Log.Information("Reported build {Version}", version);
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Could not report build {Version}", version);
        }
    }
}
