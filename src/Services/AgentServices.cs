using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Monitor.Shared.ServerInformation;

namespace Monitor.Agent.Services;

/// <summary>
/// Reads this machine, one source a kind of report; a source is null where this platform has none.
/// </summary>
public sealed class AgentServices
{
    public AgentServices()
    {
        if (!OperatingSystem.IsLinux()) return;
        Software = ReadPackages;
        ServiceInventory = () => new ServiceInventoryInfo(ReadServices().Keys.ToList());
        ServiceState = () =>
        {
            var services = ReadServices();
            return new ServiceStateInfo(WatchedServices.Distinct()
                .ToDictionary(name => name, name => services.GetValueOrDefault(name)));
        };
    }

    public Func<CurrentInfo>? Current { get; } = () =>
        new CurrentInfo(Environment.UserName, Environment.TickCount64 / 1000);

    public Func<ResourceInfo>? Resource { get; } = () => new ResourceInfo(DriveInfo.GetDrives()
        .Where(drive => drive.IsReady && drive.DriveType == DriveType.Fixed)
        .Select(drive => new DriveSpace(drive.Name, drive.TotalSize, drive.AvailableFreeSpace))
        .ToList());

    public Func<TaskInfo>? Task { get; } = () =>
        new TaskInfo(Process.GetProcesses().Select(process => process.ProcessName).Distinct().Order().ToList());

    public Func<MachineInfo>? Machine { get; } = () =>
        new MachineInfo(Environment.MachineName, RuntimeInformation.OSDescription);

    public Func<HardwareInfo>? Hardware { get; } = () => new HardwareInfo(Environment.ProcessorCount,
        GC.GetGCMemoryInfo().TotalAvailableMemoryBytes, RuntimeInformation.OSArchitecture.ToString());

    public Func<SoftwareInfo>? Software { get; }

    public Func<ServiceInventoryInfo>? ServiceInventory { get; }

    public Func<ServiceStateInfo>? ServiceState { get; }

    /// <summary>The services whose state the monitor watches, from its settings.</summary>
    public List<string> WatchedServices { get; set; } = new();

    /// <summary>The installed packages in dpkg's status file, name to version.</summary>
    private static SoftwareInfo ReadPackages()
    {
        var packages = new Dictionary<string, string>();
        foreach (var entry in File.ReadAllText("/var/lib/dpkg/status").Split("\n\n"))
        {
            var fields = Regex.Matches(entry, @"^(Package|Status|Version): (.*)$", RegexOptions.Multiline)
                .ToDictionary(match => match.Groups[1].Value, match => match.Groups[2].Value);
            if (fields.GetValueOrDefault("Status", "").EndsWith(" installed") && fields.ContainsKey("Package"))
                packages[fields["Package"]] = fields.GetValueOrDefault("Version", "");
        }

        return new SoftwareInfo(packages);
    }

    /// <summary>
    /// The services that `service --status-all` lists, in lines like " [ + ]  cron", + meaning running.
    /// It writes some lines to its error output, so both are read.
    /// </summary>
    private static Dictionary<string, bool> ReadServices()
    {
        using var process = Process.Start(new ProcessStartInfo("sh", ["-c", "service --status-all 2>&1"])
        {
            RedirectStandardOutput = true
        })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return Regex.Matches(output, @"^\s*\[ ([-+?]) \]\s+(\S+)", RegexOptions.Multiline)
            .ToDictionary(match => match.Groups[2].Value, match => match.Groups[1].Value == "+");
    }
}
