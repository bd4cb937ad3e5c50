/*
 * Sends the web interface's loopback HTTP address to the supervisor process once the server has
 * bound it. A hosted background job polls the server's address list. It builds a shortcut record
 * from that address and from the shortcut display name and icon path read from the current
 * options, then sends the record through the supervisor IPC client. A missing address, an error
 * reported by the supervisor or any exception leads to another attempt after a growing delay. The
 * job ends after the first success or when the retry limit is passed.
 */
using CALTANOR.RelayProxy.Agent.Options;
using CALTANOR.RelayProxy.ConnectionExchange.Proto;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Options;
using static CALTANOR.RelayProxy.ConnectionExchange.Proto.SupervisorIpcService;

namespace CALTANOR.RelayProxy.Agent.Components.Webinterface;

public class ListenAddressUpdateJob : BackgroundService
{
    private readonly IOptionsMonitor<AgentOptions> optionsMonitor;
    private readonly IServer server;
    private readonly ILogger<ListenAddressUpdateJob> logger;
    private readonly SupervisorIpcServiceClient supervisorClient;

    /// <summary>
    /// The check is retryCount &gt; MAX_RETRIES, so up to 31 attempts are made before the job gives
    /// up.
    /// </summary>
    private const int MAX_RETRIES = 30;
    public ListenAddressUpdateJob(IOptionsMonitor<AgentOptions> optionsMonitor, IServer server, ILogger<ListenAddressUpdateJob> logger, SupervisorIpcServiceClient supervisorClient)
    {
        this.optionsMonitor = optionsMonitor;
        this.server = server;
        this.logger = logger;
        this.supervisorClient = supervisorClient;
    }
    
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var retryCount = 0;
        var addressFeature = server.Features.GetRequiredFeature<IServerAddressesFeature>();
        while (!stoppingToken.IsCancellationRequested)
        {
            if(retryCount > MAX_RETRIES)
            {
                logger.LogError("Failed to read the kestrel listening address after {MaxRetries} retries", MAX_RETRIES);
                return;
            }
            try
            {
                var address = GetListenAddress(addressFeature);
                // continue still runs the finally block, so the count grows and the delay applies
                // before the next poll.
                if (address == null)
                    continue;
                
                var shortcutData = new WebInterfaceShortcut {
                    AgentUrl = address,
                    Name = optionsMonitor.CurrentValue.WebInterfaceShortcut.DisplayName,
                    IconPath = optionsMonitor.CurrentValue.WebInterfaceShortcut.IconPath
                };
                var result = await supervisorClient.SetWebInterfaceShortcutAsync(shortcutData, cancellationToken: stoppingToken);
                if(!result.Success)
                {
                    logger.LogError("Windows shortcut update failed, error reported by supervisor: {Error}", result.Error);
                    continue;
                }

                // Returning from the try block also passes through finally, so one more delay
                // passes before the job completes.
                return;
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "An unhandled exception occured while updating the windows shortcut");
            }
            finally
            {
                retryCount++;
                // The delay grows linearly: 1 s after the first attempt, 2 s after the second, up
                // to 31 s after the last.
                await Task.Delay(retryCount * 1000, stoppingToken);
            }
        }
    }

    private static string? GetListenAddress(IServerAddressesFeature addressFeature)
    {
        // Only plain http loopback entries match, compared without regard to case. The result is
        // null while none is listed.
        var url = addressFeature.Addresses.FirstOrDefault(a =>
            a.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase) ||
            a.StartsWith("http://127.0.0.1", StringComparison.OrdinalIgnoreCase));
        return url;
    }
}
