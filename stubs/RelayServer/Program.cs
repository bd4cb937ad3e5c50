// Stand-in for the cloud relay server (not part of this repository). It serves what the agent and
// the connector call: discovery, tokens, connector configuration, one-time tokens, the agent API
// and the WebSocket tunnels, and relays public requests through a tenant's tunnel.
using System.Net.WebSockets;
using CALTANOR.RelayProxy.Shared;
using CALTANOR.RelayProxy.Shared.DTO;
using CALTANOR.RelayProxy.Shared.DTO.Agent;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Update;
using CALTANOR.RelayProxy.Shared.DTO.Authentication.OneTimeToken;
using CALTANOR.RelayProxy.Shared.Extensions;
using CALTANOR.RelayProxy.Stubs.RelayServer;
using CALTANOR.RelayProxy.Utils;
using Yarp.ReverseProxy.Forwarder;

var builder = WebApplication.CreateBuilder(args);
var options = builder.Configuration.GetSection("Relay").Get<RelayOptions>() ?? new RelayOptions();
builder.Services.AddSingleton(options);
builder.Services.AddSingleton(TimeProvider.System);
builder.Services.AddSingleton<RelayState>();
builder.Services.AddHttpForwarder();
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.TypeInfoResolverChain.Insert(0, SharedJsonSerializerContext.Default));

var app = builder.Build();
app.UseWebSockets();
var state = app.Services.GetRequiredService<RelayState>();
var time = app.Services.GetRequiredService<TimeProvider>();
var log = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("RelayStub");

string BaseUrl(HttpContext context) => $"{context.Request.Scheme}://{context.Request.Host}";

// Discovery: the agent asks under the tenant segment "agent", a connector under its tenant.
app.MapGet("/{tenant}/api/v1/.well-known/connector-configuration", (HttpContext context) =>
{
    var baseUrl = BaseUrl(context);
    return Results.Ok(new DiscoveryDocumentDto
    {
        AuthorizationEndpointV1 = new Uri($"{baseUrl}/api/v1/token"),
        WebSocketEndpointV1 = new Uri($"{baseUrl.Replace("http", "ws")}/api/v1/tunnel"),
        RelayBaseUri = new Uri(baseUrl),
        ManagementApiAzureAdScope = "none",
        ManagementApiBaseUrl = new Uri(baseUrl),
        ConnectorConfigurationEndpointV1 = new Uri($"{baseUrl}/api/v1/connector/configuration"),
        RelayServerVersion = typeof(RelayState).Assembly.GetName().Version!.ToString(),
        RelayServerEnvironment = "Stub"
    });
});

app.MapPost("/api/v1/token", async (HttpContext context) =>
{
    var form = await context.Request.ReadFormAsync();
    string clientId = form["client_id"].ToString(), grantType = form["grant_type"].ToString();
    switch (grantType)
    {
        case RelayAuthGrantTypes.REFRESH_TOKEN:
            var refreshed = state.Refresh(form["refresh_token"].ToString(), clientId);
            log.LogInformation("Refresh of client {ClientId}: {Outcome}", clientId, refreshed == null ? "refused" : "new token pair issued");
            return refreshed == null ? Results.Unauthorized() : Results.Ok(refreshed);
        case RelayAuthGrantTypes.CLIENT_CREDENTIALS:
            var client = form["client_secret"].ToString().ToSha512().GetMatchingSecretByHash(c => c.SecretSha512, options.Clients);
            if (client == null || client.ClientId != clientId)
                return Results.Unauthorized();
            return Results.Ok(state.Issue(clientId, RelayApiScopes.CONNECTOR_ENDPOINTS, form["include_refresh_token"] == "True"));
        default:
            return Results.BadRequest($"Unsupported grant type {grantType}");
    }
});

app.MapGet("/api/v1/connector/configuration", (HttpContext context) =>
    state.Authenticate(context, RelayApiScopes.CONNECTOR_ENDPOINTS) == null
        ? Results.Unauthorized()
        : Results.Ok(new RemoteConnectorConfigurationDto { WebSocketConnections = options.WebSocketConnections }));

// One-time tokens: issued for the person setting up an agent, checked and exchanged by the agent.
app.MapPost("/api/v1/tenants/{tenant}/ott", (string tenant) =>
{
    var issued = new IssuedOneTimeToken(OneTimeToken.CreateToken(4), Guid.NewGuid(), tenant, time.GetUtcNow().UtcDateTime + options.OneTimeTokenLifetime);
    state.OneTimeTokens[issued.Token] = issued;
    log.LogInformation("Issued one-time token {Token} for tenant {Tenant}", issued.Token, tenant);
    return Results.Ok(new OttDto { Token = issued.Token, Expiration = issued.Expiration, TenantId = tenant, Id = issued.Id });
});

string? CheckOneTimeToken(string token, out IssuedOneTimeToken? issued)
{
    issued = null;
    var formatErrors = OneTimeToken.CheckTokenFormat(token);
    if (formatErrors.Length > 0)
        return "The token is malformed: " + string.Join(", ", formatErrors);
    if (!state.OneTimeTokens.TryGetValue(token, out issued))
        return "The token is unknown";
    if (issued.Consumed)
        return "The token has already been used";
    return issued.Expiration <= time.GetUtcNow().UtcDateTime ? "The token has expired" : null;
}

app.MapPost("/api/v1/ott/info", (OttAuthRequestDto request) =>
{
    var error = CheckOneTimeToken(request.OneTimeToken, out var issued);
    return Results.Ok(error == null
        ? new OttValidationInfoResponseDto { IsValid = true, TenantId = issued!.TenantId, TokenId = issued.Id }
        : new OttValidationInfoResponseDto { IsValid = false, ErrorMessage = error });
});

app.MapPost("/api/v1/ott/exchange", (OttAuthRequestDto request, bool includeAgentToken) =>
{
    lock (state.OneTimeTokens)
    {
        var error = CheckOneTimeToken(request.OneTimeToken, out var issued);
        if (error != null)
            return Results.BadRequest(error);
        issued!.Consumed = true;
        return Results.Ok(new OttAuthResponseDto
        {
            TenantToken = state.Issue(issued.TenantId, RelayApiScopes.CONNECTOR_ENDPOINTS, true),
            AgentToken = includeAgentToken ? state.Issue(Guid.NewGuid().ToString(), RelayApiScopes.AGENT_ENDPOINTS, true) : null
        });
    }
});

// The agent API, with the agent's own token.
var agentApi = app.MapGroup("/api/v1/agent").AddEndpointFilter(async (context, next) =>
    state.Authenticate(context.HttpContext, RelayApiScopes.AGENT_ENDPOINTS) == null ? Results.Unauthorized() : await next(context));

agentApi.MapGet("/info", (HttpContext context) =>
    Results.Ok(new AgentInfoResponseDto { AgentId = Guid.Parse(state.Authenticate(context, RelayApiScopes.AGENT_ENDPOINTS)!.ClientId) }));

// The connection check and the update check call these two without a token.
app.MapGet("/api/v1/agent/ping", () => "pong");

agentApi.MapPost("/telemetry", (HttpContext context, AgentTelemetryRequestDto telemetry) =>
{
    var agentId = state.Authenticate(context, RelayApiScopes.AGENT_ENDPOINTS)!.ClientId;
    state.LastTelemetry[agentId] = telemetry;
    log.LogInformation("Telemetry from agent {AgentId} on {Hostname} ({Version}): agent checks [{Checks}], connectors [{Connectors}]",
        agentId, telemetry.Hostname, telemetry.ConnectorVersion,
        string.Join("; ", (telemetry.AgentHealthChecks ?? []).Select(c => $"{c.Title}: {c.StatusDto}")),
        string.Join("; ", telemetry.ConnectorProcesses.Select(p =>
            $"{p.TenantId} running={p.IsRunning} server={p.CaltanorServerTelemetry?.ServerStatus.ToString() ?? "none"} {p.CaltanorServerTelemetry?.ServerInfo?.ServerVersion}")));
    return Results.Ok();
});

AgentVersionDto? LatestVersion(HttpContext context) => options.AgentVersions
    .Select(v => new AgentVersionDto
    {
        Version = Version.Parse(v.Version),
        GithubTagName = "v" + v.Version,
        DownloadUrl = new Uri($"{BaseUrl(context)}/downloads/agent/{v.Version}"),
        Status = AgentVersionStatusDto.AVAILABLE,
        Type = Enum.Parse<AgentVersionTypeDto>(v.Type),
        CreatedAt = DateTime.UnixEpoch
    })
    .MaxBy(v => v.Version);

agentApi.MapGet("/update", (HttpContext context, string currentVersion) =>
{
    var latest = LatestVersion(context);
    var updateRequired = latest != null && latest.Version > Version.Parse(currentVersion);
    return Results.Ok(new AgentUpdateResponseDto { UpdateRequired = updateRequired, TargetVersion = updateRequired ? latest : null });
});

app.MapGet("/api/v1/agent/version/latest", (HttpContext context) => Results.Ok(new LatestAgentVersionResponseDto { LatestAgentVersion = LatestVersion(context) }));

app.MapMethods("/downloads/agent/{version}", ["GET", "HEAD"], (string version) =>
    options.AgentVersions.Any(v => v.Version == version)
        ? Results.File(System.Text.Encoding.UTF8.GetBytes($"Agent installer {version} (relay stand-in)"), "application/octet-stream", $"CALTANOR.RelayProxy.Agent.Setup-{version}.exe")
        : Results.NotFound());

// A connector's tunnel: the socket stays registered for its tenant until it closes.
app.Map("/api/v1/tunnel", async (HttpContext context) =>
{
    var grant = state.Authenticate(context, RelayApiScopes.CONNECTOR_ENDPOINTS);
    if (grant == null)
        return Results.Unauthorized();
    if (!context.WebSockets.IsWebSocketRequest)
        return Results.BadRequest("WebSocket request expected");
    var info = context.GetConnectorInformationFromContext();

    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    using var tunnel = new Tunnel(WebSocketStream.Create(socket, WebSocketMessageType.Binary), info);
    var tunnels = state.Tunnels.GetOrAdd(grant.ClientId, _ => new());
    tunnels[tunnel] = 0;
    log.LogInformation("Tunnel opened for tenant {Tenant} by connector {Version} on {Machine} (agent {AgentId}), targets {Targets}",
        grant.ClientId, info.ConnectorVersion, info.MachineName, info.AgentId, string.Join(", ", info.ListeningTargets.Keys));
    try
    {
        while (socket.State == WebSocketState.Open && !context.RequestAborted.IsCancellationRequested)
            await Task.Delay(200);
    }
    catch (OperationCanceledException)
    {
    }
    finally
    {
        tunnels.TryRemove(tunnel, out _);
        log.LogInformation("Tunnel closed for tenant {Tenant}", grant.ClientId);
    }

    return Results.Empty;
});

// The public side: a request for tenant/target goes down one of the tenant's tunnels as /target/rest.
app.Map("/{tenant}/relay/{target}/{**rest}", async (HttpContext context, string tenant, string target, string? rest, IHttpForwarder forwarder) =>
{
    var open = state.Tunnels.TryGetValue(tenant, out var tunnels) ? tunnels.Keys.ToArray() : [];
    if (open.Length == 0)
        return Results.Problem($"No tunnel of tenant {tenant} is open", statusCode: StatusCodes.Status503ServiceUnavailable);
    var tunnel = open[Random.Shared.Next(open.Length)];
    if (!tunnel.Info.ListeningTargets.ContainsKey(target))
        return Results.Problem($"Tenant {tenant} has no target {target}", statusCode: StatusCodes.Status404NotFound);

    var path = $"/{target}/{rest}{context.Request.QueryString}";
    var error = await forwarder.SendAsync(context, $"http://{tenant}{SharedConstants.RELAY_TARGET_TENANT_DOMAIN_POSTFIX}", tunnel.Invoker,
        new ForwarderRequestConfig { Version = System.Net.HttpVersion.Version20, VersionPolicy = HttpVersionPolicy.RequestVersionExact },
        new PathTransformer(path));
    if (error != ForwarderError.None)
        log.LogWarning("Relaying to {Tenant}/{Target} failed: {Error}", tenant, target, error);
    return Results.Empty;
});

app.Run();

/// <summary>
/// Sends the request to the given path on the tunnel.
/// </summary>
internal sealed class PathTransformer(string path) : HttpTransformer
{
    public override async ValueTask TransformRequestAsync(HttpContext httpContext, HttpRequestMessage proxyRequest, string destinationPrefix, CancellationToken cancellationToken)
    {
        await base.TransformRequestAsync(httpContext, proxyRequest, destinationPrefix, cancellationToken);
        proxyRequest.RequestUri = new Uri(destinationPrefix + path);
    }
}

