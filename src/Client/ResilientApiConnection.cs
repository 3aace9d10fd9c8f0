/*
 * Sends the agent's JSON calls to the monitor through one HttpClient whose base address comes from
 * UrlReader. GetAsync and both PostAsync overloads hand a request factory to SendAsync and, where
 * a reply is wanted, read its body with web JSON defaults. SendAsync throws at once on a
 * non-success status but retries a request that fails in transport. ResilientAuthApiConnection
 * only adds a header to the client's defaults, so every call it makes carries the agent key.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Serilog;

namespace Monitor.Client;

/// <summary>
/// JSON calls to the monitor. A non-success answer throws <see cref="MonitorApiException"/>; a request
/// that cannot reach the monitor at all is tried again, 3 tries in all with a short growing pause.
/// </summary>
public class ResilientApiConnection : IDisposable
{
    private const int Tries = 3;
    /// <summary>
    /// Web defaults write and read camelCase names case-insensitively, so "agentKey" in a reply
    /// fills RegisterResponse.AgentKey.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _client;

    public ResilientApiConnection(string monitorUrl)
    {
        // GetBaseUrl always ends the address with "/", so a relative path such as
        // "api/agent/server" is appended to it rather than replacing its last segment.
        _client = new HttpClient { BaseAddress = new Uri(UrlReader.GetBaseUrl(monitorUrl)) };
    }

    protected HttpRequestHeaders Headers => _client.DefaultRequestHeaders;

    public async Task<T> GetAsync<T>(string path)
    {
        using var response = await SendAsync(() => _client.GetAsync(path));
        return (await response.Content.ReadFromJsonAsync<T>(Json))!;
    }

    public async Task<TResponse> PostAsync<TRequest, TResponse>(string path, TRequest body)
    {
        using var response = await SendAsync(() => _client.PostAsJsonAsync(path, body, Json));
        return (await response.Content.ReadFromJsonAsync<TResponse>(Json))!;
    }

    public async Task PostAsync<TRequest>(string path, TRequest body)
    {
        using var response = await SendAsync(() => _client.PostAsJsonAsync(path, body, Json));
    }

    /// <summary>
    /// The request is passed as a function so that each try builds and sends a fresh request.
    /// </summary>
    private static async Task<HttpResponseMessage> SendAsync(Func<Task<HttpResponseMessage>> request)
    {
        // The loop has no condition and ends only by return or throw: try 1 fails, wait 1 s; try 2
        // fails, wait 2 s; on try 3 the filter is false and the HttpRequestException reaches the
        // caller.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                var response = await request();
                if (response.IsSuccessStatusCode) return response;
                // The caller never receives a failed response, so it is disposed here. The
                // MonitorApiException thrown next is not an HttpRequestException, so the catch
                // below does not retry it.
                response.Dispose();
                throw new MonitorApiException(response.StatusCode,
                    $"The monitor answered {(int)response.StatusCode} to {response.RequestMessage?.RequestUri}");
            }
            catch (HttpRequestException exception) when (attempt < Tries)
            {
                Log.Warning("Could not reach the monitor ({Message}) - try {Attempt} of {Tries}", exception.Message, attempt, Tries);
                await Task.Delay(TimeSpan.FromSeconds(attempt));
            }
        }
    }

    public void Dispose() => _client.Dispose();
}

/// <summary>The same calls, with the agent's key on every request.</summary>
public class ResilientAuthApiConnection : ResilientApiConnection
{
    public ResilientAuthApiConnection(string monitorUrl, string agentKey) : base(monitorUrl)
    {
        // DefaultRequestHeaders go on every request this client sends, including the register
        // call.
        Headers.Add("X-Agent-Key", agentKey);
    }
}
