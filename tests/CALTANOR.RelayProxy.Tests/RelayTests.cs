/*
 * End-to-end tests that run the relay app on Kestrel through a WebApplicationFactory, a small
 * target web app that answers /files/{name}, and the agent pointed at the relay. RelayEnvironment
 * drives the agent's pages with PageTests.PostFormAsync: it fetches a one-time token from the
 * relay, adds the connector, adds the local app as target "site" and starts it, then polls public
 * relay URLs until a tunnel answers. Tests in one class share one environment and keep apart by
 * using a different tenant each. RelayTests and TokenRefreshTests each get their own instance of
 * the fixture, so the short token lifetime set by TokenRefreshTests does not reach RelayTests.
 */
using CALTANOR.RelayProxy.Agent.Components.MultitenantConnector;
using CALTANOR.RelayProxy.Agent.Components.ServerCommunication;
using CALTANOR.RelayProxy.Agent.Components.Telemetry;
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;
using CALTANOR.RelayProxy.Agent.Interfaces;
using CALTANOR.RelayProxy.Agent.Options;
using CALTANOR.RelayProxy.Connector.Extensions;
using CALTANOR.RelayProxy.Connector.Interfaces;
using CALTANOR.RelayProxy.Connector.Models;
using CALTANOR.RelayProxy.Connector.Services;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry;
using CALTANOR.RelayProxy.Shared.DTO.Authentication.OneTimeToken;
using CALTANOR.RelayProxy.Stubs.RelayServer;
using CALTANOR.RelayProxy.Utils.RelayBackgroundJob;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using System.Net;
using System.Net.Http.Json;

namespace CALTANOR.RelayProxy.Tests;

/// <summary>
/// The relay stand-in on loopback, a local target web server, and the agent pointed at the relay.
/// </summary>
public sealed class RelayEnvironment : IAsyncLifetime
{
    /// <summary>
    /// Starts the relay app, typed by its RelayState class; tests resolve RelayState and
    /// RelayOptions from its services.
    /// </summary>
    public WebApplicationFactory<RelayState> Relay { get; } = new();
    public AgentFactory Agent { get; } = new();
    /// <summary>
    /// Assigned in InitializeAsync; its base address is the relay's real Kestrel address.
    /// </summary>
    public HttpClient RelayClient { get; private set; } = null!;
    public string TargetAddress { get; private set; } = null!;
    private WebApplication? target;

    public async Task InitializeAsync()
    {
        // Port 0 asks Kestrel for any free port, and this must come before StartServer. A real
        // port is needed because the agent and connectors reach the relay over the network rather
        // than through an in-memory client.
        Relay.UseKestrel(0);
        Relay.StartServer();
        RelayClient = Relay.CreateClient();
        (target, TargetAddress) = await TestWeb.StartAsync(app => app.MapGet("/files/{name}", (string name) => $"content of {name}"));
        // Set in InitializeAsync, before any test creates an agent client, so the agent talks to
        // this relay.
        Agent.RelayBaseUrl = RelayClient.BaseAddress!.ToString();
    }

    public async Task<string> IssueOneTimeTokenAsync(string tenant)
    {
        // The relay issues a one-time token for the tenant and returns it as JSON.
        var response = await RelayClient.PostAsync($"/api/v1/tenants/{tenant}/ott", null);
        return (await response.Content.ReadFromJsonAsync<OttDto>())!.Token;
    }

    /// <summary>
    /// Adds a connector through AddRelayConnector and ConfirmAddConnector; returns the last page.
    /// </summary>
    public async Task<string> AddConnectorAsync(HttpClient agentClient, string oneTimeToken)
    {
        // When the token is accepted, the agent redirects to the confirmation page; otherwise the
        // response is the page that shows the error.
        var confirm = await PageTests.PostFormAsync(agentClient, "/AddRelayConnector", "GetTokenInfo", new() { ["OneTimeToken.RawToken"] = oneTimeToken });
        var confirmUrl = confirm.RequestMessage!.RequestUri!.PathAndQuery;
        // The error page is returned as it is, so tests can check the message.
        if (!confirmUrl.StartsWith("/ConfirmAddConnector"))
            return await confirm.Content.ReadAsStringAsync();
        var page = await confirm.Content.ReadAsStringAsync();
        // Reads back the hidden token fields that the confirmation page echoes; the pattern
        // expects the name attribute right before the value.
        string Hidden(string name) => System.Text.RegularExpressions.Regex.Match(page, $"name=\"OneTimeToken.{name}\" value=\"([^\"]+)\"").Groups[1].Value;
        // confirmUrl keeps its query, but PostFormAsync posts to its path alone with the fields
        // below.
        var added = await PageTests.PostFormAsync(agentClient, confirmUrl, "",
            new() { ["OneTimeToken.Token"] = Hidden("Token"), ["OneTimeToken.TenantId"] = Hidden("TenantId"), ["OneTimeToken.TokenId"] = Hidden("TokenId") });
        return await added.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Adds a connector with the target "site" (the local web server) and starts it from the
    /// connector list; returns the list page.
    /// </summary>
    public async Task<string> AddAndStartConnectorAsync(HttpClient agentClient, string tenant)
    {
        // The tenant's one-time token comes straight from the relay, so each call adds a new
        // connector.
        await AddConnectorAsync(agentClient, await IssueOneTimeTokenAsync(tenant));
        await PageTests.PostFormAsync(agentClient, $"/AddConnectorTarget?tenantId={tenant}", "",
            new() { ["tenantId"] = tenant, ["TargetModel.Name"] = "site", ["TargetModel.Url"] = TargetAddress, ["TargetModel.Type"] = "0" });
        // The status field carries the connector's current state and the handler switches it:
        // posting "STOPPED" starts it, and later posting "RUNNING" stops it.
        var index = await PageTests.PostFormAsync(agentClient, "/", "StartStopConnector", new() { ["tenantId"] = tenant, ["status"] = "STOPPED" });
        return await index.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// The status code of a relay request carrying <paramref name="accessToken"/>.
    /// </summary>
    public async Task<HttpStatusCode> StatusWithTokenAsync(string path, string accessToken)
    {
        // Sends a single request with a token the caller chooses, to see whether the relay still
        // accepts that token.
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        request.Headers.Authorization = new("Bearer", accessToken);
        return (await RelayClient.SendAsync(request)).StatusCode;
    }

    /// <summary>
    /// Sends the public request until a tunnel answers it with 200, for at most 20 seconds.
    /// </summary>
    public async Task<HttpResponseMessage> RelayOnceTunnelIsOpenAsync(string path)
    {
        // The tunnel opens only some time after the connector starts, so early requests fail. The
        // request is repeated every 100 ms for up to 20 seconds.
        var end = DateTime.UtcNow.AddSeconds(20);
        var relayed = await RelayClient.GetAsync(path);
        // The last response is returned even when it is not 200, so the caller's assertion shows
        // the real status.
        while (DateTime.UtcNow < end && relayed.StatusCode != HttpStatusCode.OK)
        {
            await Task.Delay(100);
            relayed = await RelayClient.GetAsync(path);
        }
        return relayed;
    }

    public async Task DisposeAsync()
    {
        // The agent goes first, then the relay, then the target app, which exists only once
        // InitializeAsync got that far.
        Agent.Dispose();
        await Relay.DisposeAsync();
        if (target != null)
            await target.DisposeAsync();
    }
}

public class RelayTests(RelayEnvironment env) : IClassFixture<RelayEnvironment>
{
    [Fact]
    public async Task A_connector_added_by_one_time_token_stores_tenant_and_agent_credentials_and_the_token_is_used_once()
    {
        using var agent = env.Agent.CreateClient();
        // A fresh token for this test's tenant; it is used three times below.
        var token = await env.IssueOneTimeTokenAsync("acme");

        var editPage = await env.AddConnectorAsync(agent, token);
        Assert.Contains("Tenant acme", editPage);

        var data = env.Agent.StoredData;
        // Exactly one stored connector must exist for this tenant.
        var connector = Assert.Single(data.ConnectorConfigs, c => c.TenantId == "acme");
        Assert.Equal("acme", connector.Credentials.ClientId);
        Assert.False(string.IsNullOrEmpty(connector.Credentials.RefreshToken));
        // The agent's own credentials are stored alongside, with a GUID as client id.
        Assert.True(Guid.TryParse(data.AgentCredentials!.ClientId, out _));

        // The same token a second time is refused by the relay as already used.
        var reused = await env.AddConnectorAsync(agent, token);
        Assert.Contains("OneTimeToken Error", reused);
        Assert.Contains("The token has already been used", reused);
        // Changing only the last checksum digit ('0' becomes '1', anything else becomes '0') keeps
        // the token well formed but breaks its checksum.
        var malformed = await env.AddConnectorAsync(agent, token[..^1] + (token[^1] == '0' ? '1' : '0'));
        Assert.Contains("Checksum does not match", malformed);
    }

    [Fact]
    public async Task A_request_through_the_relay_reaches_the_local_target_while_the_connector_runs()
    {
        using var agent = env.Agent.CreateClient();
        Assert.Contains("RUNNING", await env.AddAndStartConnectorAsync(agent, "beta"));

        // Public paths take the form tenant/relay/target name/rest; the rest and the query string
        // are passed on to the target.
        var relayed = await env.RelayOnceTunnelIsOpenAsync("/beta/relay/site/files/hello.txt?x=1");
        Assert.Equal(HttpStatusCode.OK, relayed.StatusCode);
        Assert.Equal("content of hello.txt", await relayed.Content.ReadAsStringAsync());
        // A target name the connector does not have gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await env.RelayClient.GetAsync("/beta/relay/other/x")).StatusCode);

        // Posting "RUNNING" switches the running connector off.
        await PageTests.PostFormAsync(agent, "/", "StartStopConnector", new() { ["tenantId"] = "beta", ["status"] = "RUNNING" });
        // The relay answers 503 once the connector is gone. .Result blocks because WaitUntil takes
        // a synchronous check.
        await TestWeb.WaitUntil(() => env.RelayClient.GetAsync("/beta/relay/site/files/hello.txt").Result.StatusCode == HttpStatusCode.ServiceUnavailable);
    }

    [Fact]
    public async Task A_connector_host_that_stopped_is_run_again_by_the_monitoring_job_and_a_stopped_connector_closes_its_log_file()
    {
        using var agent = env.Agent.CreateClient();
        await env.AddAndStartConnectorAsync(agent, "again");
        // Raises this connector's log level; its log file is looked up later under the data
        // directory's Logs folder for the tenant.
        await PageTests.PostFormAsync(agent, "/EditRelayConnector?tenantId=again", "UpdateConnectorConfig", new() { ["tenantId"] = "again", ["logLevel"] = "TRACE" });
        Assert.Equal(HttpStatusCode.OK, (await env.RelayOnceTunnelIsOpenAsync("/again/relay/site/files/first.txt")).StatusCode);

        // The host is stopped directly, not through the pages, so the stored config still has the
        // connector on.
        await env.Agent.Services.GetRequiredService<IConnectorHostRepository<ConnectorConfig, ConnectorHost>>().GetHost("again")!.StopAsync();
        // A later request succeeding means the host was started again by the agent without any
        // page action.
        Assert.Equal(HttpStatusCode.OK, (await env.RelayOnceTunnelIsOpenAsync("/again/relay/site/files/second.txt")).StatusCode);

        await PageTests.PostFormAsync(agent, "/", "StartStopConnector", new() { ["tenantId"] = "again", ["status"] = "RUNNING" });
        // Single() also checks that the tenant has exactly one log file.
        var logFile = Directory.GetFiles(Path.Combine(env.Agent.DataDirectory, "Logs", "again")).Single();
        // Opening the file with FileShare.None throws IOException while any other handle holds it
        // open, so success means the stopped connector has let go of its log.
        await TestWeb.WaitUntil(() =>
        {
            try { File.Open(logFile, FileMode.Open, FileAccess.Read, FileShare.None).Dispose(); return true; }
            catch (IOException) { return false; }
        });
    }

    [Fact]
    public async Task A_standalone_connector_with_client_credentials_gets_its_token_from_the_relay_and_relays_a_request()
    {
        // A connector host on its own, outside the agent, configured from in-memory keys under
        // "Connector:", with an API key for client-credentials sign-in.
        var builder = WebApplication.CreateSlimBuilder();
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Connector:CaltanorTenantId"] = "demo", ["Connector:ApiKey"] = "demo-secret",
            ["Connector:ServerUrl"] = env.RelayClient.BaseAddress!.ToString(),
            ["Connector:Targets:0:Name"] = "site", ["Connector:Targets:0:Url"] = env.TargetAddress
        });
        // These registrations give the host its options, client-credentials auth, relay API
        // clients, discovery and proxy services.
        builder.Services.AddMemoryCache().AddRelayOptionsConfigProvider().AddRelayClientCredentialsAuth()
            .AddRelayServerApiClients().AddRelayDiscoveryService().AddRelayYarpServices();
        builder.WebHost.UseTunnelTransport(new Uri("http://standalone.relay.app"));
        await using var connector = builder.Build();
        // The connector pipeline is added after Build and before StartAsync, as a WebApplication
        // requires.
        connector.UseRelayConnector();
        await connector.StartAsync();

        var relayed = await env.RelayOnceTunnelIsOpenAsync("/demo/relay/site/files/standalone.txt");
        Assert.Equal("content of standalone.txt", await relayed.Content.ReadAsStringAsync());
        await connector.StopAsync();
    }

    [Fact]
    public async Task A_telemetry_cycle_triggered_on_the_agents_job_reaches_the_relay_with_the_running_connector()
    {
        using var agent = env.Agent.CreateClient();
        await env.AddAndStartConnectorAsync(agent, "tele");
        var agentId = env.Agent.StoredData.AgentCredentials!.ClientId;
        // The relay's own telemetry dictionary, keyed by agent id, is taken once and read later,
        // so it shows telemetry that arrives afterwards.
        var received = env.Relay.Services.GetRequiredService<RelayState>().LastTelemetry;
        var logged = new TelemetryLogMessage { Message = "logged before the cycle", Level = LogLevel.Warning };
        // Logged into the agent's store before the cycle runs, so the next cycle must carry it.
        env.Agent.Services.GetRequiredService<TelemetryLogStore>().Add(logged);
        await Task.Delay(50);

        // Starts a telemetry cycle now instead of waiting for the job's delay.
        env.Agent.Services.GetRequiredService<IRelayJobContext<AgentTelemetryJob, AgentTelemetryJobState>>().TriggerContinuation();
        // Waits until the relay holds telemetry for this agent that shows this tenant's connector
        // running and includes the logged message.
        await TestWeb.WaitUntil(() => received.TryGetValue(agentId, out var telemetry) && telemetry.ConnectorProcesses.Any(p => p.TenantId == "tele" && p.IsRunning)
            && telemetry.Logs.Any(l => l.Message == logged.Message));
        // The relay reads each log with the time it was logged at.
        Assert.Equal(logged.Timestamp, received[agentId].Logs.Single(l => l.Message == logged.Message).Timestamp);
    }

    [Fact]
    public async Task Once_authenticated_the_version_page_offers_the_relays_version_and_the_update_server_check_is_healthy()
    {
        using var agent = env.Agent.CreateClient();
        await env.AddConnectorAsync(agent, await env.IssueOneTimeTokenAsync("update"));
        // The relay's options must offer exactly one agent version, and the agent's page names it.
        var offered = env.Relay.Services.GetRequiredService<RelayOptions>().AgentVersions.Single().Version;
        Assert.Contains($"Version {offered} is available.", await agent.GetStringAsync("/AgentVersionUpgrade"));

        // The health page's Refresh needs no fields beyond the antiforgery token.
        var health = await PageTests.PostFormAsync(agent, "/Health", "Refresh", new());
        Assert.Contains("Agent Update-Server Check</td><td>HEALTHY", await health.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Refresh_on_a_connectors_health_page_shows_its_CALTANOR_Server_fully_started()
    {
        using var agent = env.Agent.CreateClient();
        await env.AddConnectorAsync(agent, await env.IssueOneTimeTokenAsync("health"));
        // A console server on loopback, started with WebConsole's default settings, that the saved
        // server target points to.
        var (console, consoleAddress) = await TestWeb.StartAsync(AgentTests.WebConsole());
        await using var _ = console;
        await PageTests.SaveCaltanorServerAsync(agent, "health", consoleAddress);
        // Started past the connector list, so only the health page's refresh sees the connector running.
        await env.Agent.Services.GetRequiredService<ConnectorController>().StartConnectorAsync("health");
        // Before the refresh the health page still reports the connector as not running.
        Assert.Contains("the connector is not running", await agent.GetStringAsync("/Health?tenantId=health"));

        // Refresh re-runs the checks and now reaches the console through the running connector's
        // target.
        var refreshed = await PageTests.PostFormAsync(agent, "/Health?tenantId=health", "Refresh", new() { ["tenantId"] = "health" });
        Assert.Contains("CALTANOR Server is fully started and healthy.", await refreshed.Content.ReadAsStringAsync());
    }
}

/// <summary>
/// With its own relay and agent, as the relay's tokens here are due for refresh at once.
/// </summary>
public class TokenRefreshTests(RelayEnvironment env) : IClassFixture<RelayEnvironment>
{
    /// <summary>
    /// Adds a connector whose tokens are due when issued (the clients refresh five minutes before
    /// a token expires); returns the agent and connector pairs that data.json then holds.
    /// </summary>
    private async Task<(TokenCredentials Agent, TokenCredentials Connector)> AddConnectorWithDueTokensAsync(HttpClient agent, string tenant)
    {
        // Set on the relay's options instance before the token is issued, so the pairs created
        // while adding the connector get the short lifetime.
        env.Relay.Services.GetRequiredService<RelayOptions>().AccessTokenLifetime = TimeSpan.FromMinutes(5);
        await env.AddConnectorAsync(agent, await env.IssueOneTimeTokenAsync(tenant));
        // Read right after adding, so these are the pairs as first issued; later reads are
        // compared against them.
        var issued = env.Agent.StoredData;
        return (issued.AgentCredentials!, issued.ConnectorConfigs.Single(c => c.TenantId == tenant).Credentials);
    }

    private bool StoresANewLivePair(string tenant, TokenCredentials issued)
    {
        // Read anew each time, so polling sees the pair the connector last saved.
        var stored = env.Agent.StoredData.ConnectorConfigs.Single(c => c.TenantId == tenant).Credentials;
        // A pair counts as new when its refresh token differs from the issued one and the relay
        // accepts its access token. .Result blocks because the method is used as a synchronous
        // wait condition.
        return stored.RefreshToken != issued.RefreshToken
               && env.StatusWithTokenAsync("/api/v1/connector/configuration", stored.AccessToken).Result == HttpStatusCode.OK;
    }

    [Fact]
    public async Task Due_agent_and_connector_tokens_are_replaced_through_the_refresh_grant_and_data_json_holds_the_new_pairs()
    {
        using var agent = env.Agent.CreateClient();
        var (issuedAgent, issuedConnector) = await AddConnectorWithDueTokensAsync(agent, "gamma");

        // The agent token is due at once, so CreateClientAsync refreshes it before returning the
        // client.
        var client = await env.Agent.Services.GetRequiredService<AgentAuthClientFactory>().CreateClientAsync();
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/v1/agent/info")).StatusCode);
        var storedAgent = env.Agent.StoredData.AgentCredentials!;
        // The client carries the access token that is now stored, so the refreshed pair was saved.
        Assert.Equal(client.DefaultRequestHeaders.Authorization!.Parameter, storedAgent.AccessToken);
        Assert.NotEqual(issuedAgent.RefreshToken, storedAgent.RefreshToken);
        // The relay refuses the replaced access token.
        Assert.Equal(HttpStatusCode.Unauthorized, await env.StatusWithTokenAsync("/api/v1/agent/info", issuedAgent.AccessToken));

        // The connector refreshes its own due pair once started, which the wait below polls for.
        await env.Agent.Services.GetRequiredService<ConnectorController>().StartConnectorAsync("gamma");
        // The refresh happens in the background, so the stored pair is polled.
        await TestWeb.WaitUntil(() => StoresANewLivePair("gamma", issuedConnector));
        Assert.Equal(HttpStatusCode.Unauthorized, await env.StatusWithTokenAsync("/api/v1/connector/configuration", issuedConnector.AccessToken));
    }

    [Fact]
    public async Task Agent_clients_asked_for_at_once_refresh_in_turn_each_with_the_refresh_token_stored_before()
    {
        using var agent = env.Agent.CreateClient();
        await AddConnectorWithDueTokensAsync(agent, "epsilon");
        var factory = env.Agent.Services.GetRequiredService<AgentAuthClientFactory>();

        // Two refreshes requested at the same moment; afterwards the relay must still accept the
        // stored access token, so the pair left in data.json is one that still works.
        await Task.WhenAll(factory.CreateClientAsync(), factory.CreateClientAsync());
        Assert.Equal(HttpStatusCode.OK, await env.StatusWithTokenAsync("/api/v1/agent/info", env.Agent.StoredData.AgentCredentials!.AccessToken));
    }

    [Fact]
    public async Task One_cycle_of_the_connector_refresh_job_replaces_a_due_pair()
    {
        using var agent = env.Agent.CreateClient();
        var (_, issued) = await AddConnectorWithDueTokensAsync(agent, "delta");

        // The connector's token services as ConnectorHost registers them, without the tunnels.
        var repository = env.Agent.Services.GetRequiredService<IDataRepository<AgentData>>();
        var options = env.Agent.Services.GetRequiredService<IOptionsMonitor<AgentOptions>>();
        // Uses the agent's own repository and options, so a refresh made by this provider is
        // written to the agent's stored data.
        await using var connector = new ServiceCollection().AddLogging().AddMemoryCache().AddSingleton(repository)
            .AddSingleton<ILocalConnectorConfigProvider>(_ => new ConnectorOptionsProvider("delta", repository, options, NullLogger<ConnectorOptionsProvider>.Instance))
            .AddRelayServerApiClients().AddRelayRefreshTokenAuth<ConnectorTokenStore>().AddRelayDiscoveryService()
            .BuildServiceProvider();
        using var scope = connector.CreateScope();
        // Runs one cycle of the job directly, with a scope from the provider; no hosted service is
        // started.
        await connector.GetRequiredService<IRelayBackgroundJob<RefreshTokenService>>().RunCycleAsync(scope, CancellationToken.None);

        // A single cycle is enough to store a new pair that the relay accepts.
        Assert.True(StoresANewLivePair("delta", issued));
    }
}
