/*
 * Runs the helper command named by the second command-line argument, installing or removing the
 * agent's two Windows services described by the host's AgentOptions. "add-windows-services"
 * creates or updates the main service and the supervisor service so they launch the running
 * executable, then starts them. "remove-windows-services" deletes them. Every service operation
 * gets a 60-second timeout and the host's stopping token. A WindowsServiceException is logged as
 * critical and swallowed, while argument errors reach the caller.
 */
using System;
using CALTANOR.RelayProxy.Agent.Components.WindowsServiceUtils;
using CALTANOR.RelayProxy.Agent.Options;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CALTANOR.RelayProxy.Agent;

public static class CliCommands
{
    public static async Task RunInstallationCommandAsync(string[] args, IHost host)
    {
        // The command is read from args[1], so at least two arguments are required. For example, a
        // single argument throws here, before any service is touched.
        if (args.Length < 2)
            throw new ArgumentException("No helper command specified");

        // setup helper service
        var logger = host.Services.GetRequiredService<ILogger<Program>>();
        var agentOptions = host.Services.GetRequiredService<IOptionsMonitor<AgentOptions>>();
        var windowsServices = agentOptions.GetAgentWindowsServices();
        var lifetime = host.Services.GetRequiredService<IHostApplicationLifetime>();
        var timeout = TimeSpan.FromSeconds(60);
        var command = args[1];
        try
        {
            switch (command)
            {
                case "add-windows-services":
                    // determine current executable path
                    var executablePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? throw new InvalidOperationException("Unable to determine current executable path");

                    // initialize agent windows services
                    logger.LogInformation("Configuring Windows Services with the following executable path: {ExecutablePath}", executablePath);
                    // The main service is launched with only the --windows-service flag, and the
                    // supervisor with the "supervisor" subcommand. Both are created or updated
                    // before either one is started.
                    var agentServiceInfo =
                        await windowsServices.MainServiceInfo.CreateOrUpdateAsync($"{executablePath}  --windows-service", timeout, forceStop: true, lifetime.ApplicationStopping);
                    var supervisorService =
                        await windowsServices.SupervisorServiceInfo.CreateOrUpdateAsync($"{executablePath} supervisor --windows-service", timeout, forceStop: true, lifetime.ApplicationStopping);

                    // The main service is started and waited for before the supervisor is started.
                    // Each start can wait up to the 60-second timeout.
                    await agentServiceInfo.StartWithWaitAsync(timeout, lifetime.ApplicationStopping);
                    await supervisorService.StartWithWaitAsync(timeout, lifetime.ApplicationStopping);
                    break;
                case "remove-windows-services":
                    logger.LogInformation("Removing Windows Services");
                    // Services are deleted with forceStop set, main service first, then
                    // the supervisor.
                    await windowsServices.MainServiceInfo.DeleteAsync(timeout, forceStop: true, lifetime.ApplicationStopping);
                    await windowsServices.SupervisorServiceInfo.DeleteAsync(timeout, forceStop: true, lifetime.ApplicationStopping);
                    break;
                default:
                    throw new ArgumentException($"Unknown helper command {command}");
            }
        }
        catch (WindowsServiceException e)
        {
            // The method then returns normally, so a failed install or removal does not fault the
            // caller. Other exception types, such as an unknown command, still propagate.
            logger.LogCritical(e, "An error occured while configuring the windows services");
        }
    }
}
