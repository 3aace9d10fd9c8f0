using System;
using System.Net;

namespace Monitor.Client;

/// <summary>The monitor answered, but not with success.</summary>
public class MonitorApiException : Exception
{
    public MonitorApiException(HttpStatusCode statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode StatusCode { get; }
}
