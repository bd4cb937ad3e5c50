/*
 * Runs once when the supervisor starts and deletes older version directories under the versions
 * folder. The work runs synchronously inside ExecuteAsync. The three most recently written
 * directories are kept, plus the one the process is running from. A directory that fails to delete
 * is logged and skipped.
 */
using Microsoft.Extensions.Hosting;

namespace CALTANOR.RelayProxy.Agent.Supervisor;

public class InstallationCleanupJob : BackgroundService
{
    private readonly ILogger<InstallationCleanupJob> _logger;
    /// <summary>
    /// The number of newest directories kept, ranked by last write time.
    /// </summary>
    private const int VERSIONS_TO_KEEP = 3;

    public InstallationCleanupJob(ILogger<InstallationCleanupJob> logger)
    {
        _logger = logger;
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var installationInfo = InstallationInfo.GetFromCurrentProcess();
        if (installationInfo.BaseInstallationPath == null || installationInfo.BaseVersionDirectoryPath == null)
        {
            _logger.LogTrace("Not running from a version directory, skipping version cleanup");
            return Task.CompletedTask;
        }

        // For example, with directories A to E ordered newest first, A, B and C are kept and D and
        // E become deletion candidates.
        var installations = new DirectoryInfo(installationInfo.BaseVersionDirectoryPath)
            .GetDirectories()
            .OrderByDescending(d => d.LastWriteTime)
            .Skip(VERSIONS_TO_KEEP)
            .ToArray();

        foreach (var directory in installations)
        {
            // The running version is never deleted, even when it is older than the three newest.
            // The comparison ignores case because Windows paths do.
            if (string.Equals(directory.FullName, installationInfo.ExecutablesDirectoryPath, StringComparison.OrdinalIgnoreCase))
                continue;

            try
            {
                _logger.LogInformation("Deleting version directory {VersionDirectory}", directory.FullName);
                directory.Delete(true);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to delete version directory {VersionDirectory}", directory);
            }
        }
        return Task.CompletedTask;
    }
}
