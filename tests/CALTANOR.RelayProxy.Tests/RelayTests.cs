using CALTANOR.RelayProxy.Connector.Extensions;
using CALTANOR.RelayProxy.Shared.DTO.Authentication.OneTimeToken;
using CALTANOR.RelayProxy.Stubs.RelayServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Net;
using System.Net.Http.Json;

namespace CALTANOR.RelayProxy.Tests;

/// <summary>
/// The relay stand-in on loopback, a local target web server, and the agent pointed at the relay.
/// </summary>
public sealed class RelayEnvironment : IAsyncLifetime
{
    public WebApplicationFactory<RelayState> Relay { get; } = new();
    public AgentFactory Agent { get; } = new();
    public HttpClient RelayClient { get; private set; } = null!;
    public string TargetAddress { get; private set; } = null!;
    private WebApplication? target;

    public async Task InitializeAsync()
    {
        Relay.UseKestrel(0);
        Relay.StartServer();
        RelayClient = Relay.CreateClient();
        (target, TargetAddress) = await TestWeb.StartAsync(app => app.MapGet("/files/{name}", (string name) => $"content of {name}"));
        Agent.RelayBaseUrl = RelayClient.BaseAddress!.ToString();
    }

    public async Task<string> IssueOneTimeTokenAsync(string tenant)
    {
        var response = await RelayClient.PostAsync($"/api/v1/tenants/{tenant}/ott", null);
        return (await response.Content.ReadFromJsonAsync<OttDto>())!.Token;
    }

    /// <summary>
    /// Adds a connector through AddRelayConnector and ConfirmAddConnector; returns the last page.
    /// </summary>
    public async Task<string> AddConnectorAsync(HttpClient agentClient, string oneTimeToken)
    {
        var confirm = await PageTests.PostFormAsync(agentClient, "/AddRelayConnector", "GetTokenInfo", new() { ["OneTimeToken.RawToken"] = oneTimeToken });
        var confirmUrl = confirm.RequestMessage!.RequestUri!.PathAndQuery;
        if (!confirmUrl.StartsWith("/ConfirmAddConnector"))
            return await confirm.Content.ReadAsStringAsync();
        var page = await confirm.Content.ReadAsStringAsync();
        string Hidden(string name) => System.Text.RegularExpressions.Regex.Match(page, $"name=\"OneTimeToken.{name}\" value=\"([^\"]+)\"").Groups[1].Value;
        var added = await PageTests.PostFormAsync(agentClient, confirmUrl, "",
            new() { ["OneTimeToken.Token"] = Hidden("Token"), ["OneTimeToken.TenantId"] = Hidden("TenantId"), ["OneTimeToken.TokenId"] = Hidden("TokenId") });
        return await added.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Sends the public request until a tunnel answers it with 200, for at most 20 seconds.
    /// </summary>
    public async Task<HttpResponseMessage> RelayOnceTunnelIsOpenAsync(string path)
    {
        var end = DateTime.UtcNow.AddSeconds(20);
        var relayed = await RelayClient.GetAsync(path);
        while (DateTime.UtcNow < end && relayed.StatusCode != HttpStatusCode.OK)
        {
            await Task.Delay(100);
            relayed = await RelayClient.GetAsync(path);
        }
        return relayed;
    }

    public async Task DisposeAsync()
    {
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
        var token = await env.IssueOneTimeTokenAsync("acme");

        var editPage = await env.AddConnectorAsync(agent, token);
        Assert.Contains("Tenant acme", editPage);

        var data = await new Agent.Components.Persistence.AgentDataStorage(env.Agent.DataDirectory).GetDataAsync();
        var connector = Assert.Single(data.ConnectorConfigs, c => c.TenantId == "acme");
        Assert.Equal("acme", connector.Credentials.ClientId);
        Assert.False(string.IsNullOrEmpty(connector.Credentials.RefreshToken));
        Assert.True(Guid.TryParse(data.AgentCredentials!.ClientId, out _));

        var reused = await env.AddConnectorAsync(agent, token);
        Assert.Contains("OneTimeToken Error", reused);
        Assert.Contains("The token has already been used", reused);
        var malformed = await env.AddConnectorAsync(agent, token[..^1] + (token[^1] == '0' ? '1' : '0'));
        Assert.Contains("Checksum does not match", malformed);
    }

    [Fact]
    public async Task A_request_through_the_relay_reaches_the_local_target_while_the_connector_runs()
    {
        using var agent = env.Agent.CreateClient();
        await env.AddConnectorAsync(agent, await env.IssueOneTimeTokenAsync("beta"));
        await PageTests.PostFormAsync(agent, "/AddConnectorTarget?tenantId=beta", "",
            new() { ["tenantId"] = "beta", ["TargetModel.Name"] = "site", ["TargetModel.Url"] = env.TargetAddress, ["TargetModel.Type"] = "0" });
        var index = await PageTests.PostFormAsync(agent, "/", "StartStopConnector", new() { ["tenantId"] = "beta", ["status"] = "STOPPED" });
        Assert.Contains("RUNNING", await index.Content.ReadAsStringAsync());

        var relayed = await env.RelayOnceTunnelIsOpenAsync("/beta/relay/site/files/hello.txt?x=1");
        Assert.Equal(HttpStatusCode.OK, relayed.StatusCode);
        Assert.Equal("content of hello.txt", await relayed.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await env.RelayClient.GetAsync("/beta/relay/other/x")).StatusCode);

        await PageTests.PostFormAsync(agent, "/", "StartStopConnector", new() { ["tenantId"] = "beta", ["status"] = "RUNNING" });
        await TestWeb.WaitUntil(() => env.RelayClient.GetAsync("/beta/relay/site/files/hello.txt").Result.StatusCode == HttpStatusCode.ServiceUnavailable);
    }

    [Fact]
    public async Task A_standalone_connector_with_client_credentials_gets_its_token_from_the_relay_and_relays_a_request()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Connector:CaltanorTenantId"] = "demo", ["Connector:ApiKey"] = "demo-secret",
            ["Connector:ServerUrl"] = env.RelayClient.BaseAddress!.ToString(),
            ["Connector:Targets:0:Name"] = "site", ["Connector:Targets:0:Url"] = env.TargetAddress
        });
        builder.Services.AddMemoryCache().AddRelayOptionsConfigProvider().AddRelayClientCredentialsAuth()
            .AddRelayServerApiClients().AddRelayDiscoveryService().AddRelayYarpServices();
        builder.WebHost.UseTunnelTransport(new Uri("http://standalone.relay.app"));
        await using var connector = builder.Build();
        connector.UseRelayConnector();
        await connector.StartAsync();

        var relayed = await env.RelayOnceTunnelIsOpenAsync("/demo/relay/site/files/standalone.txt");
        Assert.Equal("content of standalone.txt", await relayed.Content.ReadAsStringAsync());
        await connector.StopAsync();
    }
}
