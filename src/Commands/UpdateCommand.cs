using System;
using System.Threading.Tasks;
using tray.Controls;

namespace tray.Commands
{
    /// <summary>
    /// Compares the latest release named by the config with this client's version.
    /// </summary>
    public class UpdateCommand
    {
        public Task CheckForUpdate()
        {
            Version current = typeof(UpdateCommand).Assembly.GetName().Version;
            NCXAuth.newerClientAvailable = Version.TryParse(NCXAuth.latestReleaseVersion, out Version latest) && latest > current;
            TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE,
                $"Update check: current {current}, latest {NCXAuth.latestReleaseVersion}, newer available: {NCXAuth.newerClientAvailable}");
            return Task.CompletedTask;
        }
    }
}
