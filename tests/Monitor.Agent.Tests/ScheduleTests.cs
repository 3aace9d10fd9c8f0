/*
 * Tests check two behaviours. First, that CollectorSchedule takes its tick from the shortest
 * configured interval or from an override, and decides when a run is due by the time elapsed.
 * Second, that an OnChange ScheduledCollector sends only when it is due and its value has changed,
 * and retries after a failed send.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Monitor.Agent.Connection;
using Monitor.Shared.ServerInformation;
using Xunit;

namespace Monitor.Agent.Tests;

public class ScheduleTests
{
    private static readonly DateTime Start = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void TickIsTheShortestIntervalAndACollectorIsDueWhenNeverRunOrItsIntervalHasPassed()
    {
        var server = new Server { PingSeconds = 60, InventorySeconds = 3600, ServiceStateSeconds = 30 };
        // Tick is 30 seconds because the service-state interval is the shortest of 60, 3600 and
        // 30.
        Assert.Equal(TimeSpan.FromSeconds(30), CollectorSchedule.From(server, null).Tick);
        // A 15-second override replaces the derived tick.
        Assert.Equal(TimeSpan.FromSeconds(15), CollectorSchedule.From(server, TimeSpan.FromSeconds(15)).Tick);

        var schedule = CollectorSchedule.From(server, null);
        var interval = TimeSpan.FromSeconds(60);
        Assert.True(schedule.IsDue(null, Start, interval));
        // Only 59 seconds have elapsed, which is under the 60-second interval; exactly 60 seconds
        // makes it due.
        Assert.False(schedule.IsDue(Start.AddSeconds(-59), Start, interval));
        Assert.True(schedule.IsDue(Start.AddSeconds(-60), Start, interval));
    }

    [Fact]
    public async Task OnChangeSendsOnlyWhatDiffersWhenDueAndRetriesAFailedSend()
    {
        var value = "a";
        var failing = false;
        var sent = new List<string>();
        var collector = new ScheduledCollector<string>("Test", SendPolicy.OnChange, s => s.Ping, () => value, (_, info) =>
        {
            if (failing) throw new InvalidOperationException();
            sent.Add(info);
            return Task.CompletedTask;
        });
        var schedule = CollectorSchedule.From(new Server { PingSeconds = 60 }, null);
        // The send delegate ignores its first argument, so a null connection is passed.
        Task Run(int seconds) => collector.RunAsync(null!, schedule, Start.AddSeconds(seconds));

        // At 0 it sends "a", at 30 it is not yet due, at 60 it sends "b", and at 120 the value is
        // unchanged so nothing is sent.
        await Run(0);
        value = "b";
        await Run(30);
        await Run(60);
        await Run(120);
        value = "c";
        failing = true;
        await Assert.ThrowsAsync<InvalidOperationException>(() => Run(180));
        failing = false;
        // Only one second after the failed attempt, "c" is still sent, so the failure did not
        // reset the due time.
        await Run(181);

        Assert.Equal(["a", "b", "c"], sent);
    }
}
