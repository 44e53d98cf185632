using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ControlServiceUI
{
    /// <summary>
    /// Finds, starts, stops and restarts the installed versions of the Agent and the Control Service.
    /// They are installed as &lt;launcher folder&gt;/&lt;name&gt;/&lt;version&gt;/&lt;name&gt;.exe.
    /// </summary>
    public static class LaunchModule
    {
        private static string ExePath(string name, string version) =>
            Path.Combine(AppContext.BaseDirectory, name, version, name + ".exe");

        /// <summary>
        /// The installed versions, newest first. An empty list means the program is not installed.
        /// </summary>
        public static List<string> GetInstalledVersions(string name)
        {
            var folder = Path.Combine(AppContext.BaseDirectory, name);
            if (!Directory.Exists(folder))
                return new List<string>();

            return Directory.GetDirectories(folder)
                .Select(Path.GetFileName)
                .Where(version => Version.TryParse(version, out _) && File.Exists(ExePath(name, version)))
                .OrderByDescending(Version.Parse)
                .ToList();
        }

        public static Process StartVersion(string version, string name)
        {
            if (!GetInstalledVersions(name).Contains(version))
                return null;

            var exe = ExePath(name, version);
            return Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe) });
        }

        /// <summary>
        /// Stops a running process and returns null. Otherwise starts the newest version, or with
        /// previousVersion the one before it, because the newest failed its SQL database check.
        /// </summary>
        public static Process StartStop(Process process, string name, bool previousVersion)
        {
            if (process != null && !process.HasExited)
            {
                process.Kill();
                process.WaitForExit();
                return null;
            }

            var versions = GetInstalledVersions(name);
            var index = previousVersion ? 1 : 0;
            return index < versions.Count ? StartVersion(versions[index], name) : null;
        }

        /// <summary>
        /// Stops the running process and starts the same version again; with nothing running it
        /// starts the newest.
        /// </summary>
        public static async Task<Process> Restart(Process process, string name)
        {
            var version = GetProcessVersion(process);
            if (process != null && !process.HasExited)
            {
                process.Kill();
                await process.WaitForExitAsync();
            }

            return version == string.Empty ? StartStop(null, name, false) : StartVersion(version, name);
        }

        /// <summary>
        /// The name of the version folder the process runs from.
        /// </summary>
        public static string GetProcessVersion(Process process)
        {
            if (process == null)
                return string.Empty;

            try
            {
                return Path.GetFileName(Path.GetDirectoryName(process.MainModule.FileName));
            }
            catch
            {
                // the process has exited or belongs to another user
                return string.Empty;
            }
        }
    }
}
