/*
 * Keeps the agent's connection settings in server.json in the given directory. Program writes the
 * file from its admin and account commands and clears AgentKey when the monitor refuses the agent.
 */
using System.IO;
using System.Text.Json;

namespace Monitor.Agent.Connection;

/// <summary>The agent's own settings: its monitor, the enrolment secret and the key it was given.</summary>
public class ServerConfigurationFile
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string Monitor { get; set; } = string.Empty;
    public string AgentSecret { get; set; } = string.Empty;
    public string AgentKey { get; set; } = string.Empty;
    public int ServerId { get; set; }

    /// <summary>
    /// Reading uses default options, so names are matched case-sensitively, as SaveToFile writes
    /// them. A file holding null gives empty settings, and a missing file throws.
    /// </summary>
    public static ServerConfigurationFile ReadFromFile(string path) =>
        JsonSerializer.Deserialize<ServerConfigurationFile>(File.ReadAllText(path)) ?? new ServerConfigurationFile();

    public void SaveToFile(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
}

public static class AgentEnvironment
{
    public static string ConfigurationFile(string agentDirectory) => Path.Combine(agentDirectory, "server.json");
}
