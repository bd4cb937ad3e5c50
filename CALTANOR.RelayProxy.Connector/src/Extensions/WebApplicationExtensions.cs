/*
 * Wires the relay connector into a built WebApplication: forwarded-header handling, the health
 * route, and the reverse proxy with BasePathMiddleware in its pipeline. YarpConfigUpdater then
 * loads the proxy configuration once at startup and again whenever ConnectorOptions change. Each
 * run happens on a thread-pool task whose exceptions are logged rather than thrown.
 */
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
        // Registered first so the later middleware and the proxy see the forwarded request values.
        app.UseForwardedHeaders();
        app.MapHealthEndpoints();
        app.MapReverseProxy(proxyPipeline =>
        {
            proxyPipeline.UseMiddleware<BasePathMiddleware>();
        });

        var configUpdater = app.Services.GetRequiredService<YarpConfigUpdater>();

        // Runs in the background so that neither start-up nor the options provider is blocked;
        // a failure is logged.
        void UpdateConfigInBackground() => _ = Task.Run(async () =>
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

        var configOptions = app.Services.GetService<IOptionsMonitor<ConnectorOptions>>();
        if (configOptions != null)
        {
            configOptions.OnChange((c, d) => UpdateConfigInBackground());
        }

        // Loads the proxy configuration once at startup.
        UpdateConfigInBackground();
        return app;
    }
}
