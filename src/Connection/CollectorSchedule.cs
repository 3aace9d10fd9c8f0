using System;
using System.Linq;
using Monitor.Shared.ServerInformation;

namespace Monitor.Agent.Connection;

/// <summary>How often each kind of report runs, from the server's settings.</summary>
public sealed record CollectorSchedule(TimeSpan Ping, TimeSpan Inventory, TimeSpan ServiceState, TimeSpan Tick)
{
    /// <summary>The tick is the shortest of the server's intervals and the probes' own.</summary>
    public static CollectorSchedule From(Server server, TimeSpan? probeInterval)
    {
        var ping = TimeSpan.FromSeconds(server.PingSeconds);
        var inventory = TimeSpan.FromSeconds(server.InventorySeconds);
        var serviceState = TimeSpan.FromSeconds(server.ServiceStateSeconds);
        var tick = new[] { ping, inventory, serviceState, probeInterval ?? TimeSpan.MaxValue }.Min();
        return new CollectorSchedule(ping, inventory, serviceState, tick);
    }

    /// <summary>Due when it never ran, or the interval has passed since it last did.</summary>
    public bool IsDue(DateTime? lastUtc, DateTime nowUtc, TimeSpan interval) =>
        lastUtc == null || nowUtc - lastUtc.Value >= interval;
}
