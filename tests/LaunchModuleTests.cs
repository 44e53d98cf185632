/*
 * Each test starts with no Agent folder beside the test binaries, installs copied builds into
 * version folders, calls LaunchModule, and on disposal kills the tracked processes and deletes the
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using ControlServiceUI;
using Xunit;

/// <summary>
/// Lays out the stand-in program as the Agent at a few versions beside the tests, where
/// LaunchModule looks for it, and starts it through LaunchModule.
/// </summary>
public class LaunchModuleTests : IDisposable
{
    private const string Name = "Agent";
    private static readonly string AgentFolder = Path.Combine(AppContext.BaseDirectory, Name);
    private readonly List<Process> _started = new();

    public LaunchModuleTests()
    {
        // Clears a folder left by an earlier run so that each test sees only its own installs.
        if (Directory.Exists(AgentFolder))
            Directory.Delete(AgentFolder, true);
    }

    public void Dispose()
    {
        foreach (var process in _started)
        {
            if (!process.HasExited)
                process.Kill();
            // Waits even after Kill so that the running executable is released before the folder
            // is deleted.
            process.WaitForExit();
        }
        Directory.Delete(AgentFolder, true);
    }

    private static string Install(string version)
    {
        var folder = Path.Combine(AgentFolder, version);
        Directory.CreateDirectory(folder);
        // Off Windows the built host has no extension. Renamed Agent.exe, it matches the path
        // LaunchModule checks, and the dll and runtimeconfig it loads sit beside it.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "StandIn" + (OperatingSystem.IsWindows() ? ".exe" : "")),
            Path.Combine(folder, Name + ".exe"));
        foreach (var file in new[] { "StandIn.dll", "StandIn.runtimeconfig.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(folder, file));
        return folder;
    }

    private Process Track(Process process)
    {
        if (process != null)
            _started.Add(process);
        return process;
    }

    [Fact]
    public void InstalledVersions_AreNewestFirst_WithoutFoldersThatAreNoVersionOrHoldNoExe()
    {
        Assert.Empty(LaunchModule.GetInstalledVersions(Name));

        Install("1.9.0");
        Install("1.10.0");
        Install("backup");
        // This folder holds no Agent.exe, so it is left out, as is backup, which does not parse as
        // a version.
        Directory.CreateDirectory(Path.Combine(AgentFolder, "2.0.0"));

        // Sorting compares Version values, so 1.10.0 comes before 1.9.0, where a string sort would
        // swap them.
        Assert.Equal(new[] { "1.10.0", "1.9.0" }, LaunchModule.GetInstalledVersions(Name));
    }

    [Fact]
    public void StartStop_StartsTheNewest_AndStopsARunningOne()
    {
        Install("1.0.0");
        Install("1.1.0");

        var process = Track(LaunchModule.StartStop(null, Name, false));
        Assert.Equal("1.1.0", LaunchModule.GetProcessVersion(process));

        Assert.Null(LaunchModule.StartStop(process, Name, false));
        Assert.True(process.HasExited);
    }

    [Fact]
    public void StartStop_WithPreviousVersion_StartsTheOneBeforeTheNewestThatFailed()
    {
        Install("1.0.0");
        // The sql-error file makes this copy exit at once, so the newest version fails.
        File.WriteAllText(Path.Combine(Install("1.1.0"), "sql-error"), "");

        var failed = Track(LaunchModule.StartStop(null, Name, false));
        failed.WaitForExit();

        // The failed process has exited, so StartStop starts rather than stops, and
        // previousVersion takes index 1 of the newest-first list, which is 1.0.0.
        var previous = Track(LaunchModule.StartStop(failed, Name, true));
        Assert.Equal("1.0.0", LaunchModule.GetProcessVersion(previous));
    }

    [Fact]
    public void StartVersion_OfAVersionNotInstalled_StartsNothing()
    {
        Install("1.0.0");

        Assert.Null(Track(LaunchModule.StartVersion("1.1.0", Name)));
    }

    [Fact]
    public async Task Restart_StartsTheVersionThatWasRunning_NotTheNewest()
    {
        Install("1.0.0");
        Install("1.1.0");
        var running = Track(LaunchModule.StartVersion("1.0.0", Name));

        var restarted = Track(await LaunchModule.Restart(running, Name));

        Assert.True(running.HasExited);
        // Restart reads the version before killing and then starts that version again, hence a new
        // Id from the same folder.
        Assert.NotEqual(running.Id, restarted.Id);
        Assert.Equal("1.0.0", LaunchModule.GetProcessVersion(restarted));
    }
}
