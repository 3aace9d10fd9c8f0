using System;
using System.Collections.Generic;

namespace Monitor.Shared.ServerInformation;

/// <summary>What the monitor holds for this agent: its intervals, and whether it has news for it.</summary>
public class Server
{
    public int PingSeconds { get; set; } = 60;
    public int InventorySeconds { get; set; } = 3600;
    public int ServiceStateSeconds { get; set; } = 60;
    /// <summary>The monitor has new settings for this agent.</summary>
    public bool CheckSettings { get; set; }
    /// <summary>The build the monitor last recorded for this agent.</summary>
    public string? AgentBeat { get; set; }
}

/// <param name="Services">The services whose state the monitor watches.</param>
public record AgentSettings(List<string> Services);

public record AgentBuildInfo(string Version);

public record CurrentInfo(string UserName, long UptimeSeconds);

public record DriveSpace(string Name, long TotalBytes, long FreeBytes);

public record ResourceInfo(List<DriveSpace> Drives);

public record TaskInfo(List<string> Processes);

public record MachineInfo(string MachineName, string OperatingSystem);

public record HardwareInfo(int ProcessorCount, long MemoryBytes, string Architecture);

public record SoftwareInfo(Dictionary<string, string> Packages);

public record ServiceInventoryInfo(List<string> Services);

public record ServiceStateInfo(Dictionary<string, bool> Running);

public class ProbeRequest
{
    public string Key { get; set; } = string.Empty;
    /// <summary>Check this machine, by its own host name, rather than Host.</summary>
    public bool ThisHost { get; set; }
    public string? Host { get; set; }
    public int Port { get; set; }
    public int IntervalSeconds { get; set; }
    public int TimeoutSeconds { get; set; }
}

public enum ProbeOutcome
{
    Open,
    Refused,
    NoReply,
    Error
}

public class ProbeResult
{
    public string Key { get; set; } = string.Empty;
    public string? Host { get; set; }
    public int Port { get; set; }
    public ProbeOutcome Outcome { get; set; }
    public int? ConnectMilliseconds { get; set; }
    public DateTime CheckedUtc { get; set; }
}

public class ProbeResultInfo
{
    public DateTime CollectedUtc { get; set; }
    public List<ProbeResult> Results { get; set; } = new();
}
