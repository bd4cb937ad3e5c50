/*
 * Maps GET /health, which always answers 200 with the text "healthy". It shows only that the
 * process can serve requests, not that relay connections work.
 */
using Microsoft.AspNetCore.Http.HttpResults;

namespace CALTANOR.RelayProxy.Connector.Endpoints;

internal static class HealthEndpoints
{
    public static IEndpointRouteBuilder MapHealthEndpoints(this IEndpointRouteBuilder routes)
    {
        routes.MapGet("/health", CheckHealth)
            .WithName("SimpleHealthCheck")
            .WithDescription("Checks if this instance can respond to requests.");

        return routes;
    }

    private static Ok<string> CheckHealth() => TypedResults.Ok("healthy");
}
