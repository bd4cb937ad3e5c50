/*
 * Implements the supervisor side of a gRPC IPC service that manages the agent's Windows service
 * from a separate process. Handlers resolve the agent and supervisor services from the current
 * AgentOptions on each call. They then restart the services, launch a signature-checked installer,
 * report or change the account the agent service runs under, or write a Start Menu internet
 * shortcut. Restart and install reply with success once the work is scheduled, and the work itself
 * runs on a background task after a one-second delay, so failures there are only logged. Changing
 * the service user validates the credentials and grants folder permissions to the account's SID
 * before the service is reconfigured.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using CALTANOR.RelayProxy.Agent.Components.WindowsServiceUtils;
using CALTANOR.RelayProxy.Agent.Interfaces;
using CALTANOR.RelayProxy.Agent.Options;
using CALTANOR.RelayProxy.ConnectionExchange.Proto;
using CALTANOR.RelayProxy.Shared.Extensions;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using AgentServiceInfo = CALTANOR.RelayProxy.ConnectionExchange.Proto.AgentServiceInfo;
using Empty = Google.Protobuf.WellKnownTypes.Empty;

namespace CALTANOR.RelayProxy.Agent.Supervisor;

public class SupervisorRpcServer : SupervisorIpcService.SupervisorIpcServiceBase
{
    private ILogger<SupervisorRpcServer> logger;
    private IOptionsMonitor<AgentOptions> optionsMonitor;
    private ICredentialsValidator<ServiceUser> windowsCredValidator;

    /// <summary>
    /// All-users Start Menu programs folder; SetWebInterfaceShortcut writes its .url files directly
    /// into it.
    /// </summary>
    private const string WINDOWS_GLOBAL_SHORTCUTS_FOLDER =
        @"C:\ProgramData\Microsoft\Windows\Start Menu\Programs";

    public SupervisorRpcServer(ILogger<SupervisorRpcServer> logger, IOptionsMonitor<AgentOptions> optionsMonitor,
        ICredentialsValidator<ServiceUser> windowsCredValidator)
    {
        this.logger = logger;
        this.optionsMonitor = optionsMonitor;
        this.windowsCredValidator = windowsCredValidator;
    }

    /// <summary>
    /// Always answers with success, so a reply only shows that this server is reachable and
    /// responding.
    /// </summary>
    public override Task<SupervisorOperationResult> CheckHealth(Empty request, ServerCallContext context)
    {
        return Task.FromResult(new SupervisorOperationResult
        {
            Success = true
        });
    }

    public override Task<SupervisorOperationResult> RestartAgentService(ServiceRestartOptions options,
        ServerCallContext context)
    {
        var windowsServices = optionsMonitor.GetAgentWindowsServices();
        var agentService = windowsServices.MainServiceInfo.ToService();
        var supervisorService = windowsServices.SupervisorServiceInfo.ToService();
        agentService.Refresh();

        // Only the agent service's existence is checked here; a missing supervisor service is
        // detected later in RestartSupervisorService and only logged.
        if (!agentService.Exists())
        {
            return Task.FromResult(new SupervisorOperationResult
            {
                Success = false,
                Error = "Agent services not found"
            });
        }

        logger.LogInformation("Restarting agent service on agent request");

        // The restart is not awaited. The caller gets Success as soon as the task is queued, so a
        // failed restart shows up only in the log.
        _ = Task.Run(async () =>
        {
            try
            {
                // TimeoutSeconds becomes the wait passed to RestartWithWaitAsync; for example, 30
                // gives a 30-second wait, with KillOnTimeout passed along as the kill flag.
                var timeout = TimeSpan.FromSeconds(options.TimeoutSeconds);
                await Task.Delay(1000);
                await agentService.RestartWithWaitAsync(timeout, options.KillOnTimeout);
            }
            catch (WindowsServiceException e)
            {
                logger.LogError(e, "Failed to restart agent service");
            }
            finally
            {
                // The finally block runs whether the agent restart succeeded or threw, so a
                // requested supervisor restart still happens after a failed agent restart.
                if (options.RestartSupervisor)
                {
                    RestartSupervisorService(supervisorService);
                }
            }
        });

        return Task.FromResult(new SupervisorOperationResult
        {
            Success = true
        });
    }

    private void RestartSupervisorService(WindowsService supervisorService)
    {
        supervisorService.Refresh();

        if (!supervisorService.Exists())
        {
            logger.LogError("Failed to restart supervisor service, service not found");
            return;
        }

        // The name is placed inside quotes on a cmd.exe command line, so names containing a quote
        // or a cmd operator or variable character are refused before any process is started.
        if (supervisorService.Name?.IndexOfAny(new[] { '"', '&', '|', '<', '>', '^', '%' }) >= 0)
        {
            logger.LogError("Failed to restart supervisor service, invalid service name");
            return;
        }

        logger.LogInformation("Supervisor service restart requested by agent, restarting now");

        // Use CMD instead of ServiceController API since we try to restart the service that we are currently running as
        // if we use the .NET API it causes issues with access rights and other general weirdness
        var chainProc = new Process();
        chainProc.StartInfo.FileName = "C:\\Windows\\System32\\cmd.exe";

        // The & makes net start run after net stop has returned, whatever the result of the stop.
        chainProc.StartInfo.Arguments =
            $"/c net stop \"{supervisorService.Name}\" & net start \"{supervisorService.Name}\"";
        chainProc.StartInfo.UseShellExecute = false;
        chainProc.StartInfo.CreateNoWindow = true;
        // The process is started and not waited on, so this method returns as soon as cmd is
        // launched.
        chainProc.Start();
    }

    public override Task<SupervisorOperationResult> InstallAgentVersion(AgentInstaller installer,
        ServerCallContext context)
    {
        // Version.TryParse needs two to four numeric parts, so a value like "5" or "1.2-beta" is
        // rejected here.
        if (!Version.TryParse(installer.Version, out var targetVersion))
        {
            return Task.FromResult(new SupervisorOperationResult
            {
                Success = false,
                Error = $"Version: {installer.Version} is not a valid version number"
            });
        }

        // An equal version also counts as nothing to do: with current 3.1.0 and target 3.1.0, the
        // call returns Success without touching the installer.
        if (Constants.CurrentAgentVersion.IsGreaterThanOrEqual(targetVersion))
        {
            logger.LogTrace(
                "Current version {CurrentVersion} is greater than the target version {TargetVersion}, skipping upgrade",
                Constants.CurrentAgentVersion, targetVersion);
            return Task.FromResult(new SupervisorOperationResult
            {
                Success = true
            });
        }

        // If the file disappears between this check and File.Open below, File.Open throws instead
        // of this result being returned.
        if (!File.Exists(installer.InstallerPath))
        {
            return Task.FromResult(new SupervisorOperationResult
            {
                Success = false,
                Error = $"Installer does not exist at {installer.InstallerPath}"
            });
        }

        // The file is held open without write or delete sharing from before its signature is
        // checked until the installer has started, so the file that is started is the one checked.
        var installerFile = File.Open(installer.InstallerPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The signature check runs while the handle from File.Open is held; on failure that handle
        // is released before returning.
        var (signatureValid, signatureError) = installer.ValidateSignature();
        if (!signatureValid)
        {
            installerFile.Dispose();
            return Task.FromResult(new SupervisorOperationResult
            {
                Success = false,
                Error = $"Installer signature validation failed: {signatureError}"
            });
        }

        logger.LogInformation(
            "Starting agent update from version {CurrentVersion} to target version {TargetVersion}",
            Constants.CurrentAgentVersion, targetVersion);
        // Ownership of installerFile moves into the task, whose await using disposes it only after
        // Start returns, so the file stays locked until the installer is launched.
        _ = Task.Run(async () =>
        {
            await using var heldInstallerFile = installerFile;
            await Task.Delay(1000);
            var installerProcess = new Process();
            installerProcess.StartInfo.FileName = installer.InstallerPath;
            installerProcess.StartInfo.Arguments = "/S";
            // Because UseShellExecute is true, FileName is opened through the shell instead of
            // being created directly as a process.
            installerProcess.StartInfo.UseShellExecute = true;
            installerProcess.StartInfo.CreateNoWindow = true;
            installerProcess.Start();
        });

        return Task.FromResult(new SupervisorOperationResult
        {
            Success = true
        });
    }
    
    public override Task<AgentServiceInfo> GetAgentServiceInfo(Empty request, ServerCallContext context)
    {
        // A missing service gives Exists=false with no User. An existing service whose account
        // lookup returns a null username gives Exists only, which SetCurrentServiceUser treats as
        // LocalSystem.
        var windowsServices = optionsMonitor.GetAgentWindowsServices();
        var agentService = windowsServices.MainServiceInfo.ToService();
        agentService.Refresh();

        if (!agentService.Exists())
        {
            return Task.FromResult(new AgentServiceInfo
            {
                Exists = false
            });
        }

        var (username, domain) = agentService.GetCurrentServiceUser();

        var res = new AgentServiceInfo
        {
            Exists = true
        };
        if (username == null)
        {
            return Task.FromResult(res);
        }

        res.User = new ServiceUserInfo
        {
            Username = username
        };
        // Protobuf string setters reject null, so Domain is assigned only when the lookup returned
        // one.
        if (domain != null)
        {
            res.User.Domain = domain;
        }

        return Task.FromResult(res);
    }

    public override Task<SupervisorOperationResult> SetCurrentServiceUser(AgentServiceUser request,
        ServerCallContext context)
    {
        var windowsServices = optionsMonitor.GetAgentWindowsServices();
        var service = windowsServices.MainServiceInfo.ToService();

        // A null credentials value stands for LocalSystem in this method, both in the no-change
        // check and in the call to SetServiceUser.
        WindowsServiceCredentials? credentials = null;
        if (request.User != null)
        {
            credentials = new WindowsServiceCredentials
            {
                Username = request.User.Username,
                Password = request.User.Password,
                Domain = request.User.Domain
            };
        }

        // compare new and current user to see if there is anything to do
        var currentUser = service.GetCurrentServiceUser().Item1;
        // Only the case where both the current and the requested account are LocalSystem is
        // skipped. Any named account, even the one already configured, goes through validation and
        // the update.
        if (currentUser == null && credentials == null)
        {
            logger.LogInformation("Current Agent service user is already set to local system, skipping user update");
            return Task.FromResult(new SupervisorOperationResult
            {
                Success = true
            });
        }

        if (request.User != null)
        {
            // With WindowsServiceCredValidator, this check also grants the service logon right
            // when that right is what blocks the test logon.
            var (credsValid, credsError) = windowsCredValidator.ValidateCredentials(request.User);
            if (!credsValid)
            {
                logger.LogError("Failed to validate credentials: {Error}", credsError);
                return Task.FromResult(new SupervisorOperationResult
                {
                    Success = false,
                    Error = $"Provided credentials are invalid: {credsError}"
                });
            }
        }

        if (credentials != null)
        {
            var ntAccount = new NTAccount(credentials.Domain ?? string.Empty,
                credentials.Username);
            SecurityIdentifier accountSid;
            try
            {
                // The account is turned into a SID because the permission helper below works on
                // SIDs; an account that cannot be resolved sends its exception message back to the
                // caller.
                accountSid = (SecurityIdentifier)ntAccount.Translate(typeof(SecurityIdentifier));
            }
            catch (IdentityNotMappedException e)
            {
                logger.LogError(e, "Unable to translate user {NtAccount} to a SecurityIdentifier", ntAccount);
                return Task.FromResult(new SupervisorOperationResult
                {
                    Success = false,
                    Error = e.Message
                });
            }

            logger.LogInformation("Updating permissions for user {NtAccount}", ntAccount);
            try
            {
                // Permissions are set before the service account is switched, so a failure here
                // leaves the service on its previous account.
                SetAgentUserPermissions(accountSid);
            }
            catch (Exception e)
            {
                logger.LogError(e,
                    "Failed to set agent user permissions");
                return Task.FromResult(new SupervisorOperationResult
                {
                    Success = false,
                    Error = "Unable to set permissions for the agent user"
                });
            }
        }

        try
        {
            // The name is used only for the log message; SetServiceUser itself receives the
            // credentials, which may be null.
            var username = credentials?.Username ?? "LocalSystem";
            logger.LogInformation("Updating service user for service {ServiceName} to {Username}", service.Name,
                username);
            service.SetServiceUser(credentials);
        }
        catch (WindowsServiceException e)
        {
            logger.LogError(e, "Unable to update service user");
            return Task.FromResult(new SupervisorOperationResult
            {
                Success = false,
                Error = e.Message
            });
        }

        return Task.FromResult(new SupervisorOperationResult
        {
            Success = true
        });
    }

    private void SetAgentUserPermissions(SecurityIdentifier user)
    {
        // Grants the account full control of the installation's logs folder and of the connector
        // data folder, creating either one first if it is missing. It also grants read-and-execute
        // on the installation root. Without a base installation path it changes nothing and raises
        // no error.
        var installationInfo = InstallationInfo.GetFromCurrentProcess();
        if (installationInfo.BaseInstallationPath == null)
        {
            return;
        }

        var logsPath = Path.Combine(installationInfo.BaseInstallationPath, "logs");
        if (!Directory.Exists(logsPath))
        {
            Directory.CreateDirectory(logsPath);
        }

        user.SetFileSystemPermission(logsPath, FileSystemRights.FullControl);

        if (!Directory.Exists(optionsMonitor.CurrentValue.ConnectorDataPath))
        {
            Directory.CreateDirectory(optionsMonitor.CurrentValue.ConnectorDataPath);
        }

        user.SetFileSystemPermission(optionsMonitor.CurrentValue.ConnectorDataPath, FileSystemRights.FullControl);

        // The root is granted read-and-execute only, while the two folders above get full control.
        user.SetFileSystemPermission(installationInfo.BaseInstallationPath, FileSystemRights.ReadAndExecute);
    }

    public override async Task<SupervisorOperationResult> SetWebInterfaceShortcut(WebInterfaceShortcut shortcut,
        ServerCallContext context)
    {
        // GetFileName strips any directory part, so comparing it with the original rejects names
        // that contain separators; for example, "..\Agent" gives "Agent", which differs from the
        // input and is refused.
        var shortcutName = Path.GetFileName(shortcut.Name);

        if (string.IsNullOrWhiteSpace(shortcutName) || shortcutName != shortcut.Name)
        {
            return new SupervisorOperationResult
            {
                Success = false,
                Error = "Invalid shortcut name"
            };
        }

        if (string.IsNullOrEmpty(shortcut.AgentUrl) || ContainsControlCharacters(shortcut.AgentUrl) ||
            !Uri.TryCreate(shortcut.AgentUrl, UriKind.Absolute, out var agentUri) ||
            (agentUri.Scheme != Uri.UriSchemeHttp && agentUri.Scheme != Uri.UriSchemeHttps))
        {
            return new SupervisorOperationResult
            {
                Success = false,
                Error = "Invalid shortcut URL"
            };
        }

        // A missing icon path is written as an empty IconFile entry; paths that start with two
        // backslashes or two forward slashes are refused, which keeps network locations out of the
        // icon field.
        var iconPath = shortcut.IconPath ?? string.Empty;
        if (ContainsControlCharacters(iconPath) || iconPath.StartsWith(@"\\") || iconPath.StartsWith("//"))
        {
            return new SupervisorOperationResult
            {
                Success = false,
                Error = "Invalid shortcut icon path"
            };
        }

        // Only the validated bare name plus .url is appended, so the file is placed directly in
        // the Start Menu programs folder.
        var targetPath = Path.Combine(WINDOWS_GLOBAL_SHORTCUTS_FOLDER, shortcutName + ".url");

        if (File.Exists(targetPath))
        {
            logger.LogInformation(
                "Updating existing agent web interface shortcut at {ShortcutFilePath} with new URL: {Url}", targetPath,
                shortcut.AgentUrl);
        }
        else
        {
            logger.LogInformation(
                "Creating new agent web interface shortcut at {ShortcutFilePath} with URL: {Url}", targetPath,
                shortcut.AgentUrl);
        }

        string urlContent =
            $"[InternetShortcut]\r\nURL={shortcut.AgentUrl}\r\nIconFile={iconPath}\r\nIconIndex=0";

        try
        {
            // CreateText overwrites an existing file, which is how the update branch above
            // replaces the old URL. Any IO error is returned as the operation's error message
            // instead of being thrown.
            await using var file = File.CreateText(targetPath);
            await file.WriteAsync(urlContent);
            return new SupervisorOperationResult
            {
                Success = true
            };
        }
        catch (Exception e)
        {
            return new SupervisorOperationResult
            {
                Success = false,
                Error = e.Message
            };
        }
    }

    /// <summary>
    /// Checks each character with char.IsControl and stops at the first match; an empty string
    /// returns false.
    /// </summary>
    private static bool ContainsControlCharacters(string value)
    {
        foreach (var c in value)
        {
            if (char.IsControl(c))
            {
                return true;
            }
        }

        return false;
    }
}
