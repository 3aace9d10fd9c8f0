// A stand-in for the monitor server, which can't be had here: the monitor's agent API, served from
// memory. Secret, intervals, watched services and probes come from appsettings.json or the command line
// (--Monitor:Probes:0:Key=...); with no probes it answers 404 on api/agent/probes. GET /reports/{kind}
// shows the last report of a kind; POST /forget forgets the issued keys, so re-enrolment can be tried.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

var app = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory }).Build();
var monitor = app.Configuration.GetSection("Monitor");
var probes = monitor.GetSection("Probes").Get<List<Probe>>() ?? new List<Probe>();
var keys = new ConcurrentDictionary<string, int>();
var reports = new ConcurrentDictionary<string, JsonElement>();
var lastServerId = 0;
var checkSettings = true;
string? agentBeat = null;

IResult Authorized(HttpRequest request, Func<IResult> answer) =>
    keys.ContainsKey(request.Headers["X-Agent-Key"].ToString()) ? answer() : Results.Unauthorized();

app.MapPost("/api/agent/register", (Register register) =>
{
    if (register.Secret != monitor["Secret"]) return Results.Unauthorized();
    var serverId = Interlocked.Increment(ref lastServerId);
    var agentKey = Guid.NewGuid().ToString("N");
    keys[agentKey] = serverId;
    app.Logger.LogInformation("Enrolled {MachineName} as server {ServerId}", register.MachineName, serverId);
    return Results.Ok(new { serverId, agentKey });
});

app.MapGet("/api/agent/server", (HttpRequest request) => Authorized(request, () => Results.Ok(new
{
    pingSeconds = monitor.GetValue("PingSeconds", 60),
    inventorySeconds = monitor.GetValue("InventorySeconds", 3600),
    serviceStateSeconds = monitor.GetValue("ServiceStateSeconds", 60),
    checkSettings,
    agentBeat
})));

app.MapGet("/api/agent/settings", (HttpRequest request) => Authorized(request, () =>
{
    checkSettings = false;
    return Results.Ok(new { services = monitor.GetSection("Services").Get<string[]>() ?? [] });
}));

app.MapGet("/api/agent/probes", (HttpRequest request) =>
    Authorized(request, () => probes.Count == 0 ? Results.NotFound() : Results.Ok(probes)));

app.MapPost("/api/agent/{kind}", (HttpRequest request, string kind, JsonElement report) => Authorized(request, () =>
{
    reports[kind] = report;
    if (kind == "AgentBuildInfo") agentBeat = report.GetProperty("version").GetString();
    app.Logger.LogInformation("{Kind}: {Report}", kind, report.GetRawText());
    return Results.Ok();
}));

app.MapGet("/reports/{kind}", (string kind) =>
    reports.TryGetValue(kind, out var report) ? Results.Ok(report) : Results.NotFound());

app.MapPost("/forget", () =>
{
    keys.Clear();
    return Results.Ok();
});

app.Run();

internal record Register(string MachineName, string Secret);

internal class Probe
{
    public string Key { get; set; } = string.Empty;
    public bool ThisHost { get; set; }
    public string? Host { get; set; }
    public int Port { get; set; }
    public int IntervalSeconds { get; set; } = 60;
    public int TimeoutSeconds { get; set; } = 5;
}
