/*
 * Tests ProbeRunner with a prober that records each call and answers at once. Times are offsets
 * from a fixed start, and the schedule has a 100-second ping, so each test steps the clock by
 * hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Monitor.Agent.Connection;
using Monitor.Agent.Probes;
using Monitor.Shared.ServerInformation;
using Xunit;

namespace Monitor.Agent.Tests;

public class ProbeRunnerTests
{
    private static readonly DateTime Start = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// The arguments are Ping, Inventory, ServiceState, then Tick. Only Ping's 100 s matters to the
    /// sending test.
    /// </summary>
    private static readonly CollectorSchedule Schedule = new(TimeSpan.FromSeconds(100), TimeSpan.FromHours(1),
        TimeSpan.FromSeconds(100), TimeSpan.FromSeconds(15));

    private sealed class RecordingProber : IPortProber
    {
        /// <summary>
        /// Setting this to null makes ConnectAsync throw, which the second test uses to produce
        /// Error outcomes.
        /// </summary>
        public ProbeOutcome? Outcome { get; set; } = ProbeOutcome.Open;
        public List<(string? Host, int Port, TimeSpan Timeout)> Calls { get; } = new();

        public Task<PortProbe> ConnectAsync(string? host, int port, TimeSpan timeout)
        {
            Calls.Add((host, port, timeout));
            return Task.FromResult(new PortProbe(Outcome ?? throw new InvalidOperationException(), 1));
        }
    }

    /// <summary>
    /// A timeout of 0 lets the first test check that it is raised to 1 s.
    /// </summary>
    private static ProbeRequest Request(string key, string? host, int port) =>
        new() { Key = key, Host = host, Port = port, IntervalSeconds = 100, TimeoutSeconds = 0 };

    [Fact]
    public async Task AssignDropsInvalidRequestsKeepsTheFirstOfAKeyCapsAt50AndClampsTheTimes()
    {
        var prober = new RecordingProber();
        var runner = new ProbeRunner(prober, () => "this-host");
        // The assertions that follow drop ports 0 and 65536, the empty key and the blank host.
        // They keep the first "self", which probes this-host, and cap the total at 50, so only p0
        // to p48 join it.
        runner.Assign(new[]
            {
                Request("port 0", "h", 0), Request("port 65536", "h", 65536), Request("", "h", 1), Request("no host", " ", 1),
                new ProbeRequest { Key = "self", ThisHost = true, Port = 1, IntervalSeconds = 5, TimeoutSeconds = 60 },
                Request("self", "other", 2)
            }
            .Concat(Enumerable.Range(0, 60).Select(i => Request($"p{i}", "h", 1000 + i))));

        Assert.Equal(50, runner.Count);
        // The "self" request asked for 5 s and a 60 s timeout; the runner gives 15 s and 30 s.
        Assert.Equal(TimeSpan.FromSeconds(15), runner.ShortestInterval);
        await runner.RunAsync(Schedule, Start);
        // Calls are sorted by port before comparing, because probing order is not asserted.
        Assert.Equal(
            new[] { ("this-host", 1, TimeSpan.FromSeconds(30)) }
                .Concat(Enumerable.Range(0, 49).Select(i => ("h", 1000 + i, TimeSpan.FromSeconds(1)))),
            prober.Calls.Select(call => (call.Host!, call.Port, call.Timeout)).OrderBy(call => call.Port));
    }

    [Fact]
    public async Task SendsOnAnOutcomeChangeOrWhenPingFallsDueAndKeepsAFailedSendPending()
    {
        var prober = new RecordingProber();
        var runner = new ProbeRunner(prober, () => "this-host");
        runner.Assign([new ProbeRequest { Key = "a", Host = "h", Port = 1, IntervalSeconds = 15, TimeoutSeconds = 1 }]);

        async Task<ProbeOutcome?> Run(int seconds) =>
            (await runner.RunAsync(Schedule, Start.AddSeconds(seconds)))?.Results.Single().Outcome;

        // Trace: the result at 0 s is marked sent, so at 15 s the unchanged Open result gives
        // null. A throwing prober then gives Error at 30 s, and again at 45 s, because nothing was
        // marked sent. After a send at 45 s, 60 s gives null, and at 145 s the 100-second ping is
        // due again.
        Assert.Equal(ProbeOutcome.Open, await Run(0));
        runner.Sent(Start);
        Assert.Null(await Run(15));
        prober.Outcome = null;
        Assert.Equal(ProbeOutcome.Error, await Run(30));
        Assert.Equal(ProbeOutcome.Error, await Run(45));
        runner.Sent(Start.AddSeconds(45));
        Assert.Null(await Run(60));
        Assert.Equal(ProbeOutcome.Error, await Run(145));
    }
}
