using CALTANOR.RelayProxy.Connector.Endpoints;
using CALTANOR.RelayProxy.Connector.Middleware;
using CALTANOR.RelayProxy.Connector.Options;
using CALTANOR.RelayProxy.Connector.Services;
using Microsoft.Extensions.Options;

namespace CALTANOR.RelayProxy.Connector.Extensions;

public static class WebApplicationExtensions
{
    public static IEndpointRouteBuilder UseRelayConnector(this WebApplication app)
    {
        app.UseForwardedHeaders();
        app.MapHealthEndpoints();
        app.MapReverseProxy(proxyPipeline =>
        {
            proxyPipeline.UseMiddleware<BasePathMiddleware>();
        });

        var configOptions = app.Services.GetService<IOptionsMonitor<ConnectorOptions>>();
        if (configOptions != null)
        {
            // Every change to ConnectorOptions rebuilds the proxy configuration.
            configOptions.OnChange((c, d) =>
            {
                var configUpdater = app.Services.GetRequiredService<YarpConfigUpdater>();
                // Run in background to not block the options provider
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await configUpdater.UpdateConfigAsync();
                    }
                    catch(Exception ex)
                    {
                        var logger = app.Services.GetRequiredService<ILogger<YarpConfigUpdater>>();
                        logger.LogError(ex, "Failed to update YARP configuration");
                    }
                });
            });
        }


        // Loads the proxy configuration once at startup without blocking; like the change
        // handler, an exception here is logged.
        var configUpdater = app.Services.GetRequiredService<YarpConfigUpdater>();
        _ = Task.Run(async () =>
        {
            try
            {
                await configUpdater.UpdateConfigAsync();
            }
            catch (Exception ex)
            {
                app.Services.GetRequiredService<ILogger<YarpConfigUpdater>>().LogError(ex, "Failed to load the initial YARP configuration");
            }
        });
        return app;
    }
}
