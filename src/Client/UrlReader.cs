using System;

namespace Monitor.Client;

public static class UrlReader
{
    /// <summary>
    /// The base URL of the monitor's API. DNS hands back a bare host name, so a monitor with no
    /// scheme is taken as https://{host}/.
    /// </summary>
    public static string GetBaseUrl(string monitor)
    {
        var url = monitor.Contains("://") ? monitor : $"https://{monitor}";
        return url.EndsWith('/') ? url : url + "/";
    }

    public static string GetHostNameFromUrl(string monitor) => new Uri(GetBaseUrl(monitor)).Host;
}
