/*
 * Works out where the running executable lives and which shared appsettings file belongs to it. If
 * the executable's folder sits directly inside a folder whose path ends in "Versions", the
 * grandparent is treated as the base installation and the shared settings are taken from there.
 * Otherwise the settings file is expected next to the executable and both base paths stay null.
 */
using System.Diagnostics;

namespace CALTANOR.RelayProxy.Agent;

public class InstallationInfo
{
    /// <summary>
    /// The private constructor means instances are created only through GetFromCurrentProcess.
    /// </summary>
    private InstallationInfo()
    {
    }

    public required string ExecutablesDirectoryPath { get; init; }
    public required string SharedAppsettingsPath { get; init; }

    public string? BaseInstallationPath { get; private init; }
    public string? BaseVersionDirectoryPath { get; private init; }

    public static InstallationInfo GetFromCurrentProcess()
    {
        var executablesDirectoryPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName);
        if (string.IsNullOrEmpty(executablesDirectoryPath))
            throw new InvalidOperationException("Unable to determine the current directory");

        var sharedAppsettingsPath = Path.Combine(executablesDirectoryPath, "appsettings.Shared.json");

        var parentDir = Path.GetDirectoryName(executablesDirectoryPath);
        // For example, with C:\App\Versions\1.2\agent.exe the parent is C:\App\Versions, the base
        // is C:\App and the settings file is C:\App\Versions\..\appsettings.Shared.json, that is
        // C:\App\appsettings.Shared.json. The check is a plain suffix test, so a folder named
        // "OldVersions" also matches.
        if (string.IsNullOrEmpty(parentDir) || !parentDir.EndsWith("Versions"))
        {
            return new InstallationInfo
            {
                ExecutablesDirectoryPath = executablesDirectoryPath,
                SharedAppsettingsPath = sharedAppsettingsPath
            };
        }

        var baseInstallationPath = Path.GetDirectoryName(parentDir);
        // A versions folder at a drive root has no parent directory name, so the flat layout is
        // used instead.
        if (string.IsNullOrEmpty(baseInstallationPath))
        {
            return new InstallationInfo
            {
                ExecutablesDirectoryPath = executablesDirectoryPath,
                SharedAppsettingsPath = sharedAppsettingsPath
            };
        }

        return new InstallationInfo
        {
            ExecutablesDirectoryPath = executablesDirectoryPath,
            BaseInstallationPath = baseInstallationPath,
            BaseVersionDirectoryPath = parentDir,
            SharedAppsettingsPath = Path.Combine(baseInstallationPath, "appsettings.Shared.json")
        };
    }
}
