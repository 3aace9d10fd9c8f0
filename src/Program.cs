/*
 * Starts the agent. The admin and account commands only write the configuration file and exit.
 * With no arguments, Main runs AgentClient in an endless connect-and-report loop, and any other
 * arguments print the usage and return 1.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Monitor.Agent.Connection;
using Monitor.Agent.Services;
using Monitor.Client;
using Serilog;

namespace Monitor.Agent;

internal static class Program
{
    /// <summary>The pause before the agent tries again after a failure.</summary>
    private static readonly TimeSpan RetryPause = TimeSpan.FromSeconds(15);

    internal static async Task<int> Main(string[] args)
    {
        Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
        // The file sits beside the program's binaries, and the tests compute the same path.
        var configurationFile = AgentEnvironment.ConfigurationFile(AppContext.BaseDirectory);
        switch (args)
        {
            // List patterns match an exact length, so "admin" with a URL but no secret falls to
            // the default case and returns 1.
            case ["admin", var monitor, var secret]:
                new ServerConfigurationFile { Monitor = monitor, AgentSecret = secret }.SaveToFile(configurationFile);
                return 0;
            // A whole new object is saved, so an earlier key and secret in the file are
            // overwritten with empty strings.
            case ["account", var monitor]:
                new ServerConfigurationFile { Monitor = monitor }.SaveToFile(configurationFile);
                return 0;
            case []:
                await Run(new AgentClient(new AgentServices()), configurationFile);
                return 0;
            default:
                Console.Error.WriteLine("Usage: MonitorAgent [admin <monitorurl> <secret> | account <monitorurl>]");
                return 1;
        }
    }

    /// <summary>
    /// Connects, then reports every tick, for ever. A refused key is cleared so that connecting again
    /// enrols again with the secret; any failure is retried after a pause.
    /// </summary>
    private static async Task Run(AgentClient client, string configurationFile)
    {
        while (true)
        {
            try
            {
                await client.Connect();
                // The inner loop never ends normally. Only an exception leaves it, and that leads
                // to the pause and a fresh Connect.
                while (true)
                {
                    await client.SendInfo();
                    await Task.Delay(client.Tick);
                }
            }
            catch (MonitorApiException exception) when (exception.StatusCode == HttpStatusCode.Unauthorized)
            {
                Log.Warning("The monitor refused this agent - enrolling again");
                // ReadFromFile would throw on a missing file. Only the key is cleared, so Monitor
                // and AgentSecret stay for the next Connect.
                if (File.Exists(configurationFile))
                {
                    var configuration = ServerConfigurationFile.ReadFromFile(configurationFile);
                    configuration.AgentKey = string.Empty;
                    configuration.SaveToFile(configurationFile);
                }
            }
            catch (Exception exception)
            {
                // This also catches a monitor that stays unreachable after
                // ResilientApiConnection's three tries.
                Log.Error(exception, "The agent failed - trying again");
            }

            // Both catches end up here, so every failure waits 15 s before reconnecting.
            await Task.Delay(RetryPause);
        }
    }
}
