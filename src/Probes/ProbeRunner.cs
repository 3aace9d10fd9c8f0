/*
 * Keeps a list of port checks, runs each one on its own interval, and decides when the combined
 * results are worth sending. Assign filters and normalises incoming requests, then forgets stored
 * state for keys that are no longer requested. RunAsync checks the due probes concurrently and
 * records each result and run time by key. It returns every known result in request order. Sent
 * must follow a successful send to commit the signature that RunAsync prepared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Monitor.Agent.Connection;
using Monitor.Shared.ServerInformation;

namespace Monitor.Agent.Probes;

internal sealed class ProbeRunner
{
    private readonly IPortProber _prober;
    private readonly Func<string> _thisHostName;
    /// <summary>
    /// Latest result and last check time per probe key, compared ordinally so keys differing only
    /// in case stay separate.
    /// </summary>
    private readonly Dictionary<string, ProbeResult> _results = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTime> _lastRunUtc = new(StringComparer.Ordinal);

    private List<ProbeRequest> _requests = new();

    /// <summary>
    /// The signature of the last sent batch, the one awaiting confirmation, and when the last batch
    /// went out.
    /// </summary>
    private string? _lastSentSignature;
    private string? _pendingSignature;
    private DateTime? _lastSentUtc;

    public ProbeRunner(IPortProber prober, Func<string> thisHostName)
    {
        _prober = prober;
        _thisHostName = thisHostName;
    }

    public int Count => _requests.Count;

    /// <summary>
    /// Intervals are already at least 15 seconds after Assign, so this is never shorter than 15
    /// seconds; it is null when there are no probes.
    /// </summary>
    public TimeSpan? ShortestInterval =>
        _requests.Count == 0 ? null : TimeSpan.FromSeconds(_requests.Min(request => request.IntervalSeconds));

    public void Assign(IEnumerable<ProbeRequest> requests)
    {
        // Requests are kept only with a port from 1 to 65535, a host unless ThisHost is set, and a
        // key. The first request per key wins, and at most 50 are kept. For example,
        // IntervalSeconds 5 and TimeoutSeconds 60 become 15 and 30.
        _requests = requests
            .Where(request => request.Port is >= 1 and <= 65535
                              && (request.ThisHost || !string.IsNullOrWhiteSpace(request.Host))
                              && !string.IsNullOrEmpty(request.Key))
            .DistinctBy(request => request.Key)
            .Take(50)
            .Select(request => new ProbeRequest
            {
                Key = request.Key,
                ThisHost = request.ThisHost,
                Host = request.Host,
                Port = request.Port,
                IntervalSeconds = Math.Max(request.IntervalSeconds, 15),
                TimeoutSeconds = Math.Clamp(request.TimeoutSeconds, 1, 30)
            })
            .ToList();

        // A removed probe must not linger as a "No reply" line that is never checked again
        var wanted = _requests.Select(request => request.Key).ToHashSet(StringComparer.Ordinal);
        // ToList snapshots the keys first, because removing entries while enumerating Keys would
        // throw.
        foreach (var key in _results.Keys.Where(key => !wanted.Contains(key)).ToList())
            _results.Remove(key);
        foreach (var key in _lastRunUtc.Keys.Where(key => !wanted.Contains(key)).ToList())
            _lastRunUtc.Remove(key);
    }

    /// <summary>
    /// Checks the probes that are due and returns the results to send, or null when there is
    /// nothing new to report.
    /// </summary>
    public async Task<ProbeResultInfo?> RunAsync(CollectorSchedule schedule, DateTime nowUtc)
    {
        if (_requests.Count == 0) return null;

        // Each probe is checked on its own interval.
        var due = _requests
            .Where(request => schedule.IsDue(_lastRunUtc.TryGetValue(request.Key, out var at) ? at : null,
                nowUtc, TimeSpan.FromSeconds(request.IntervalSeconds)))
            .ToList();
        // CheckAsync turns prober exceptions into an Error result, so WhenAll gets one result per
        // due probe.
        var checks = await Task.WhenAll(due.Select(request => CheckAsync(request, nowUtc)));
        foreach (var result in checks)
        {
            _results[result.Key] = result;
            _lastRunUtc[result.Key] = nowUtc;
        }

        // Results are listed in request order, and a probe appears only after it has been checked
        // at least once.
        var results = _requests
            .Where(request => _results.ContainsKey(request.Key))
            .Select(request => _results[request.Key])
            .ToList();
        if (results.Count == 0) return null;

        // Send when an outcome changes, or when the schedule's ping falls due anyway.
        var signature = string.Join("|", results.Select(result => $"{result.Key}={result.Outcome}"));
        var changed = signature != _lastSentSignature;
        // Unchanged results are still sent once the ping interval has passed since the last send.
        if (!changed && !schedule.IsDue(_lastSentUtc, nowUtc, schedule.Ping))
            return null;

        // This is held as pending until Sent, so a send that fails never counts as reported.
        _pendingSignature = signature;
        return new ProbeResultInfo { CollectedUtc = nowUtc, Results = results };
    }

    public void Sent(DateTime nowUtc)
    {
        _lastSentSignature = _pendingSignature;
        _lastSentUtc = nowUtc;
    }

    private async Task<ProbeResult> CheckAsync(ProbeRequest request, DateTime nowUtc)
    {
        // ThisHost probes resolve the local host name at check time, and the name used is recorded
        // in the result.
        var host = request.ThisHost ? _thisHostName() : request.Host;
        PortProbe probe;
        try
        {
            probe = await _prober.ConnectAsync(host, request.Port, TimeSpan.FromSeconds(request.TimeoutSeconds));
        }
        catch (Exception)
        {
            // Any exception from the prober becomes an Error outcome with no connect time.
            probe = new PortProbe(ProbeOutcome.Error, null);
        }

        return new ProbeResult
        {
            Key = request.Key,
            Host = host,
            Port = request.Port,
            Outcome = probe.Outcome,
            ConnectMilliseconds = probe.ConnectMilliseconds,
            CheckedUtc = nowUtc
        };
    }
}
