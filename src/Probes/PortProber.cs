using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Monitor.Shared.ServerInformation;

namespace Monitor.Agent.Probes;

public record PortProbe(ProbeOutcome Outcome, int? ConnectMilliseconds);

public interface IPortProber
{
    Task<PortProbe> ConnectAsync(string? host, int port, TimeSpan timeout);
}

/// <summary>
/// Opens a TCP connection within the timeout: Open with the milliseconds it took, Refused, or NoReply
/// at the timeout. Anything else throws.
/// </summary>
public sealed class PortProber : IPortProber
{
    private readonly TimeProvider _time;

    /// <param name="time">The clock that times the connection; the system's when null.</param>
    public PortProber(TimeProvider? time)
    {
        _time = time ?? TimeProvider.System;
    }

    public async Task<PortProbe> ConnectAsync(string? host, int port, TimeSpan timeout)
    {
        using var client = new TcpClient();
        using var cancel = new CancellationTokenSource(timeout, _time);
        var started = _time.GetTimestamp();
        try
        {
            await client.ConnectAsync(host!, port, cancel.Token);
            return new PortProbe(ProbeOutcome.Open, (int)_time.GetElapsedTime(started).TotalMilliseconds);
        }
        catch (SocketException exception) when (exception.SocketErrorCode == SocketError.ConnectionRefused)
        {
            return new PortProbe(ProbeOutcome.Refused, null);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            return new PortProbe(ProbeOutcome.NoReply, null);
        }
    }
}
