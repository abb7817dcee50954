/*
 * Makes sure the Brarevel desktop application is running, starting it when it is not and checking
 * that it survives startup. The class keeps only the configuration passed in, and uses its
 * executable path either directly when the app is already running or as the explicit hint when
 * resolving an installed path. All process detection and launching is done through
 * BrarevelDesktopManager static calls.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CallaZo.NX.Addin.Configuration;

namespace CallaZo.NX.Addin.Integration
{
    public sealed class BrarevelAppProcessManager
    {
        private readonly BrarevelConfiguration _configuration;

        public BrarevelAppProcessManager(BrarevelConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// A null or whitespace status message is replaced with the default starting text in both
        /// launch calls.
        /// </summary>
        public async Task EnsureRunningAsync(string statusMessage = null)
        {
            // When the app is already running, it is opened with the configured path, which may be
            // null, and the method returns without any liveness checks.
            if (CallaZo.Shared.Tools.Basic.BrarevelDesktopManager.IsElectronAppRunning())
            {
                await CallaZo.Shared.Tools.Basic.BrarevelDesktopManager.OpenElectronApp(
                    string.IsNullOrWhiteSpace(statusMessage) ? "Brarevel is starting..." : statusMessage,
                    executablePath: _configuration.BrarevelExecutablePath).ConfigureAwait(false);
                return;
            }

            string resolvedExePath = CallaZo.Shared.Tools.Basic.BrarevelDesktopManager.ResolveInstalledPath(
                explicitPath: _configuration.BrarevelExecutablePath);

            // An empty resolution throws, and the message shows "(none)" when no path was
            // configured.
            if (string.IsNullOrWhiteSpace(resolvedExePath))
            {
                string configured = string.IsNullOrWhiteSpace(_configuration.BrarevelExecutablePath) ? "(none)" : _configuration.BrarevelExecutablePath;
                throw new FileNotFoundException(
                    $"Brarevel executable not found. Configured path: {configured}. Also checked standard install locations. Download from https://downloads.example/windows/latest/Brarevel.exe or update local.properties installationPath.",
                    _configuration.BrarevelExecutablePath);
            }

            await CallaZo.Shared.Tools.Basic.BrarevelDesktopManager.OpenElectronApp(
                string.IsNullOrWhiteSpace(statusMessage) ? "Brarevel is starting..." : statusMessage,
                executablePath: resolvedExePath).ConfigureAwait(false);

            // A cold start takes at least five seconds in total: a 2 second check for an immediate
            // exit, then a further 3 seconds before a second check. Each failure has its own
            // message, so an early crash can be told apart from an exit during initialization.
            await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(false);

            if (!CallaZo.Shared.Tools.Basic.BrarevelDesktopManager.IsElectronAppRunning())
            {
                throw new InvalidOperationException("Brarevel process did not stay running after launch. Check Brarevel Desktop Application logs for errors.");
            }

            await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(false);

            if (!CallaZo.Shared.Tools.Basic.BrarevelDesktopManager.IsElectronAppRunning())
            {
                throw new InvalidOperationException("Brarevel process exited during initialization. Check Brarevel Desktop Application logs for errors.");
            }
        }
    }
}
