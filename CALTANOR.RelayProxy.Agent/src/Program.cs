/*
 * Chooses the process's role from its first argument and, for the two hosted roles, builds the
 * host in a fixed order. First the shared appsettings file is added on top of the default
 * configuration, as optional and reloaded on change. Then Serilog is set up, and only then are the
 * agent services registered. The helper role disposes its host once its single installation
 * command has finished.
 */
using CALTANOR.Infrastructure.Telemetry;
using CALTANOR.RelayProxy.Agent.Components.Webinterface;
using CALTANOR.RelayProxy.Agent.Supervisor;

namespace CALTANOR.RelayProxy.Agent;

/// <summary>
/// Entry point: "supervisor" runs the supervisor, "helper" the installation commands, anything
/// else the agent with its web interface.
/// </summary>
public class Program
{
    public static async Task Main(string[] args)
    {
        // The flag may stand anywhere among the arguments, while the role comes only from the
        // first one; the helper role ignores the flag.
        var runAsWindowsService = args.Contains("--windows-service");
        var sharedAppsettingsPath = InstallationInfo.GetFromCurrentProcess().SharedAppsettingsPath;
        switch (args.FirstOrDefault())
        {
            case "supervisor":
                AgentSupervisor.Run(args, sharedAppsettingsPath, runAsWindowsService);
                return;
            case "helper":
                var helperBuilder = Host.CreateApplicationBuilder(args);
                helperBuilder.Configuration.AddJsonFile(sharedAppsettingsPath, true, true);
                helperBuilder.AddCaltanorTelemetry().Build();
                helperBuilder.Services.AddAgentServices(helperBuilder.Configuration);
                using (var host = helperBuilder.Build())
                    await CliCommands.RunInstallationCommandAsync(args, host);
                return;
        }

        var builder = WebApplication.CreateBuilder(args);
        builder.Configuration.AddJsonFile(sharedAppsettingsPath, true, true);
        builder.AddCaltanorTelemetry().Build();
        // The stored agent data is read before the host is built because both the default proxy
        // setup and the web interface port binding are derived from it.
        var dataService = builder.Configuration.GetAgentDataService();
        (await dataService.GetDataAsync()).ConfigureDefaultProxy();
        await builder.WebHost.ConfigureAgentWebinterfacePortBindingAsync(dataService);
        builder.Services.AddAgentServices(builder.Configuration);
        builder.Services.AddRazorPages(options => options.RootDirectory = "/src/Pages");
        if (runAsWindowsService)
            builder.Services.AddWindowsService();

        var app = builder.Build();
        app.MapRazorPages();
        await app.RunAsync();
    }
}
