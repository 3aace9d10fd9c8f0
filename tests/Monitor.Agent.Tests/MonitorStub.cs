/*
 * Runs stubs/MonitorServer as a child process through dotnet, on a loopback URL with a free port.
 * It gives the tests blocking helpers that poll the server, and Dispose kills the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;

namespace Monitor.Agent.Tests;

/// <summary>The monitor stand-in from stubs/MonitorServer, started on a free loopback port.</summary>
internal sealed class MonitorStub : IDisposable
{
    private readonly Process _process;

    public MonitorStub(params string[] args)
    {
        // The server's build output is found by swapping the test project's folder for the
        // server's in this base directory, so both must be built to matching paths.
        var directory = AppContext.BaseDirectory.Replace(Path.Combine("tests", "Monitor.Agent.Tests"),
            Path.Combine("stubs", "MonitorServer"));
        _process = Process.Start("dotnet",
            [Path.Combine(directory, "MonitorServer.dll"), "--urls", Url, "--Logging:LogLevel:Default=Warning", .. args]);
        // The path "reports/none" returns on the first answer, even 404, so this only waits until
        // the server listens: up to 100 tries, 100 ms apart.
        Get("reports/none");
    }

    /// <summary>
    /// Property initialisers run before the constructor body, so Url is set before the process is
    /// started with it.
    /// </summary>
    public string Url { get; } = $"http://127.0.0.1:{FreePort()}";

    public HttpClient Http { get; } = new();

    /// <summary>The last report of a kind, waiting a little for one that is sent in the background.</summary>
    public JsonElement Report(string kind) =>
        Get($"reports/{kind}").EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>().Result;

    private HttpResponseMessage Get(string path)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                var response = Http.GetAsync($"{Url}/{path}").Result;
                // Other paths keep polling through 404s until the hundredth try, about 10 s, then
                // return the failed response so EnsureSuccessStatusCode throws.
                if (response.IsSuccessStatusCode || attempt >= 100 || path == "reports/none") return response;
            }
            catch (AggregateException) when (attempt < 100)
            {
            }

            // The sleep follows both an unsuccessful answer and a failed connection. On the
            // hundredth try an exception is no longer caught and reaches the caller.
            Thread.Sleep(100);
        }
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose() => _process.Kill();
}
