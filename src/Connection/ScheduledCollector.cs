using System;
using System.Text.Json;
using System.Threading.Tasks;
using Monitor.Client;

namespace Monitor.Agent.Connection;

public enum SendPolicy
{
    Always,
    /// <summary>Sent only when it differs from what was last sent.</summary>
    OnChange
}

public interface IScheduledCollector
{
    string Name { get; }
    /// <summary>False where this platform has no source for it.</summary>
    bool Available { get; }
    Task RunAsync(ApiAgentRepository repos, CollectorSchedule schedule, DateTime nowUtc);
}

/// <summary>
/// Collects one kind of report when its interval is due and sends it as its policy says. A failed send
/// moves neither the last-run time nor the last-sent copy, so it is retried on the next cycle.
/// </summary>
public sealed class ScheduledCollector<T> : IScheduledCollector
{
    private readonly SendPolicy _policy;
    private readonly Func<CollectorSchedule, TimeSpan> _interval;
    private readonly Func<T>? _collect;
    private readonly Func<ApiAgentRepository, T, Task> _send;
    private DateTime? _lastRunUtc;
    private string? _lastSent;

    public ScheduledCollector(string name, SendPolicy policy, Func<CollectorSchedule, TimeSpan> interval,
        Func<T>? collect, Func<ApiAgentRepository, T, Task> send)
    {
        Name = name;
        _policy = policy;
        _interval = interval;
        _collect = collect;
        _send = send;
    }

    public string Name { get; }

    public bool Available => _collect != null;

    public async Task RunAsync(ApiAgentRepository repos, CollectorSchedule schedule, DateTime nowUtc)
    {
        if (_collect == null || !schedule.IsDue(_lastRunUtc, nowUtc, _interval(schedule))) return;

        var info = _collect();
        var sent = JsonSerializer.Serialize(info);
        if (_policy == SendPolicy.Always || sent != _lastSent)
        {
            await _send(repos, info);
            _lastSent = sent;
        }

        _lastRunUtc = nowUtc;
    }
}
