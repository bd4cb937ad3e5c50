/*
 * Tests for the agent's web pages, run through a WebApplicationFactory on an agent whose data
 * directory is seeded before any client exists. Each test opens a page or posts a form, then
 * checks the HTML that comes back and the data the agent stored. PostFormAsync first fetches the
 * page to take its antiforgery token and then posts the fields to the page's path with an optional
 * handler; the relay tests reuse it and SaveCaltanorServerAsync. The seeded fixture is shared by
 * every test in PageTests, so all of them read and change the same stored connector.
 */
using CALTANOR.RelayProxy.Agent.Components.Persistence;
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;
using CALTANOR.RelayProxy.Connector.Models;
using Microsoft.AspNetCore.Mvc.Testing;
using System.Net;
using System.Text.RegularExpressions;

namespace CALTANOR.RelayProxy.Tests;

/// <summary>
/// An agent whose data.json holds one connector, tenant "acme", with one target "web".
/// </summary>
public sealed class SeededAgentFactory : IDisposable
{
    /// <summary>
    /// Created when the fixture is constructed, before the constructor body runs, so the data
    /// directory is there for the storage below.
    /// </summary>
    public AgentFactory Factory { get; } = new();

    public SeededAgentFactory()
    {
        // The agent's own storage class writes the seed, so the file has the format the agent
        // reads.
        var storage = new AgentDataStorage(Factory.DataDirectory);
        // Blocking waits are used because a constructor cannot await.
        var data = storage.GetDataAsync().GetAwaiter().GetResult();
        // The connector is disabled, which the index page shows as STOPPED. Its access token
        // expires now and its refresh token a day later.
        data.ConnectorConfigs.Add(new ConnectorConfig
        {
            TenantId = "acme",
            Enabled = false,
            Credentials = new TokenCredentials { AccessToken = "a", RefreshToken = "r", ClientId = "acme", AccessTokenExpiration = DateTime.UtcNow, RefreshTokenExpiration = DateTime.UtcNow.AddDays(1) },
            Targets = [new ConnectorTarget { Name = "web", Url = "http://127.0.0.1:9/" }]
        });
        // Saved before any test creates a client, so the agent starts with this connector.
        storage.SaveChangesAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Lets tests check what the agent has stored after a form post.
    /// </summary>
    public AgentData StoredData => Factory.StoredData;

    public void Dispose() => Factory.Dispose();
}

/// <summary>
/// One fixture for all tests in the class, so a change made by one test, such as a removed target,
/// stays visible to the others.
/// </summary>
public class PageTests(SeededAgentFactory seeded) : IClassFixture<SeededAgentFactory>
{
    /// <summary>
    /// With redirects off, a test sees each page's own status instead of the status of the page it
    /// redirects to.
    /// </summary>
    private HttpClient NewClient(bool followRedirects = true) =>
        seeded.Factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = followRedirects });

    /// <summary>
    /// Takes the value attribute of the hidden token input; a page without one yields "", since a
    /// failed match has empty groups.
    /// </summary>
    private static string AntiforgeryToken(string page) =>
        Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;

    /// <summary>
    /// Posts a form of the page at <paramref name="pageUrl"/> with the page's antiforgery token.
    /// </summary>
    internal static async Task<HttpResponseMessage> PostFormAsync(HttpClient client, string pageUrl, string handler, Dictionary<string, string> fields)
    {
        // A fresh GET gives the token for this post; the factory's client keeps the cookies it
        // receives, so the antiforgery cookie is sent along with the form.
        var page = await client.GetStringAsync(pageUrl);
        // Writes into the caller's dictionary, which is why tests that reuse a field set pass a
        // copy made with new(fields).
        fields["__RequestVerificationToken"] = AntiforgeryToken(page);
        // The query is dropped: "/AddConnectorTarget?tenantId=acme" with handler "" posts to
        // "/AddConnectorTarget", and handler "SaveCaltanorServer" gives
        // "?handler=SaveCaltanorServer". The tenant must therefore travel in the fields.
        var url = pageUrl.Split('?')[0] + (handler == "" ? "" : "?handler=" + handler);
        return await client.PostAsync(url, new FormUrlEncodedContent(fields));
    }

    /// <summary>
    /// The first three URIs are fixed; only the console URI varies, so a test can point it at a
    /// server it starts itself.
    /// </summary>
    internal static Task<HttpResponseMessage> SaveCaltanorServerAsync(HttpClient client, string tenantId, string webConsoleUri) =>
        PostFormAsync(client, $"/ConfigureCaltanorServer?tenantId={tenantId}", "SaveCaltanorServer", new()
        {
            ["TenantId"] = tenantId, ["OwinPrivateUri"] = "http://127.0.0.1:9/private", ["OwinPublicUri"] = "http://127.0.0.1:9/public",
            ["ObjectLoaderUri"] = "http://127.0.0.1:9/loader", ["WebConsoleUri"] = webConsoleUri
        });

    [Fact]
    public async Task Every_page_opens_and_shows_its_model()
    {
        // Redirects are off, so a 200 shows that the page itself rendered rather than somewhere it
        // sent the client.
        using var client = NewClient(followRedirects: false);
        // Each snippet is a field name, label or value the page must show; for example, the edit
        // page shows the seeded target's URL, and the error page repeats the message from its
        // query string.
        var expected = new Dictionary<string, string>
        {
            ["/"] = "STOPPED",
            ["/AddRelayConnector"] = "OneTimeToken.RawToken",
            ["/EditRelayConnector?tenantId=acme"] = "http://127.0.0.1:9/",
            ["/AddConnectorTarget?tenantId=acme"] = "TargetModel.Url",
            ["/ConfigureCaltanorServer?tenantId=acme"] = "MetatoolServerConfig",
            ["/EditAgentSettings"] = "Unable to communicate with supervisor",
            ["/AgentVersionUpgrade"] = "Installed version: 1.5.2.0",
            ["/RestartConfirmation"] = "Restart now",
            ["/Health"] = "Refresh",
            ["/Error?title=Caller%20title&message=Caller%20message"] = "Caller message",
        };
        foreach (var (url, text) in expected)
        {
            var response = await client.GetAsync(url);
            // The URL is the failure message, so a failing page is named.
            Assert.True(response.StatusCode == HttpStatusCode.OK, url);
            Assert.Contains(text, await response.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public async Task A_target_added_through_the_form_is_listed_and_stored_and_a_duplicate_ends_on_the_error_page()
    {
        using var client = NewClient();
        // "0" is the target type's numeric value as the form binds it.
        var fields = new Dictionary<string, string> { ["tenantId"] = "acme", ["TargetModel.Name"] = "api", ["TargetModel.Url"] = "http://127.0.0.1:9/api", ["TargetModel.Type"] = "0" };
        // A copy is passed, because PostFormAsync adds the token to the dictionary it gets.
        var response = await PostFormAsync(client, "/AddConnectorTarget?tenantId=acme", "", new(fields));
        // After the redirect that follows the post, the request URI is the connector's edit page.
        Assert.EndsWith("/EditRelayConnector?TenantId=acme", response.RequestMessage!.RequestUri!.ToString());
        Assert.Contains("http://127.0.0.1:9/api", await response.Content.ReadAsStringAsync());
        // The new target is stored on the single seeded connector, not only shown on the page.
        Assert.Contains(seeded.StoredData.ConnectorConfigs.Single().Targets, t => t.Name == "api");

        // "API" differs from the stored "api" only in case and still lands on the duplicate error
        // page.
        var duplicate = await PostFormAsync(client, "/AddConnectorTarget?tenantId=acme", "", new(fields) { ["TargetModel.Name"] = "API" });
        var errorPage = await duplicate.Content.ReadAsStringAsync();
        Assert.Contains("Duplicate Target", errorPage);
        Assert.Contains("Target API already exists", errorPage);

        // A name with a space is refused, and the validation message is shown on the re-rendered
        // form.
        var invalid = await PostFormAsync(client, "/AddConnectorTarget?tenantId=acme", "", new(fields) { ["TargetModel.Name"] = "no spaces" });
        Assert.Contains("Name can only contain alphanumeric characters and hyphens.", await invalid.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task The_log_level_form_changes_the_stored_level_and_a_target_can_be_removed()
    {
        using var client = NewClient();
        // The UpdateConnectorConfig handler takes the level as text and stores it as the matching
        // enum value.
        await PostFormAsync(client, "/EditRelayConnector?tenantId=acme", "UpdateConnectorConfig", new() { ["tenantId"] = "acme", ["logLevel"] = "DEBUG" });
        Assert.Equal(ConnectorLogLevel.DEBUG, seeded.StoredData.ConnectorConfigs.Single().LogLevel);

        var response = await PostFormAsync(client, "/EditRelayConnector?tenantId=acme", "RemoveTarget", new() { ["tenantId"] = "acme", ["targetName"] = "web" });
        // The trailing "<" matches the seeded URL only where it ends an element's text, so longer
        // URLs that begin the same way, such as the one added in another test, don't count.
        Assert.DoesNotContain("http://127.0.0.1:9/<", await response.Content.ReadAsStringAsync());
        Assert.DoesNotContain(seeded.StoredData.ConnectorConfigs.Single().Targets, t => t.Name == "web");
    }

    [Fact]
    public async Task Saving_agent_settings_stores_them_and_the_validator_refuses_a_bad_port()
    {
        using var client = NewClient();
        // Port 80 lies below the allowed range; the other fields are valid, so only the port can
        // be refused.
        var fields = new Dictionary<string, string>
        {
            ["WebInterface.PortMode"] = "MANUAL", ["WebInterface.Port"] = "80",
            ["UpdateSettings.UpdateWindowsStart"] = "22:00", ["UpdateSettings.UpdateWindowStop"] = "03:00",
            ["OutboundProxy.ProxyUrl"] = "", ["OutboundProxy.Username"] = "", ["OutboundProxy.Password"] = "",
        };
        // The refused post renders the form again with the validator's message.
        var refused = await PostFormAsync(client, "/EditAgentSettings", "Save", new(fields));
        Assert.Contains("The port for the web interface must be between 1024 and 65535", await refused.Content.ReadAsStringAsync());

        // With a port inside the range, the save succeeds and redirects to the restart
        // confirmation page.
        var saved = await PostFormAsync(client, "/EditAgentSettings", "Save", new(fields) { ["WebInterface.Port"] = "18080" });
        Assert.EndsWith("/RestartConfirmation", saved.RequestMessage!.RequestUri!.AbsolutePath);
        var settings = seeded.StoredData.AgentSettings;
        // "22:00" is stored as TimeOnly(22, 0), and the manual port as the override port.
        Assert.Equal((WebInterfacePortMode.MANUAL, 18080, new TimeOnly(22, 0)), (settings.WebInterface.PortMode, settings.WebInterface.OverridePort, settings.AgentUpdate.UpdateWindowsStart));
    }

    [Fact]
    public async Task Restarting_without_a_supervisor_ends_on_the_error_page()
    {
        using var client = NewClient();
        // No supervisor is reachable here, so the restart ends on the error page.
        var response = await PostFormAsync(client, "/RestartConfirmation", "", new() { ["restartSupervisor"] = "false" });
        var page = await response.Content.ReadAsStringAsync();
        Assert.Contains("Restart Error", page);
        Assert.Contains("Unable to communicate with supervisor", page);
    }

    [Fact]
    public async Task A_Metatool_config_imported_through_the_page_fills_the_target_and_the_connection_check_shows_the_probes_status()
    {
        using var client = NewClient();
        // Posts the config text as an uploaded file part, with a fresh antiforgery token for each
        // call.
        async Task<string> ImportAsync(string config)
        {
            var page = await client.GetStringAsync("/ConfigureCaltanorServer?tenantId=acme");
            using var form = new MultipartFormDataContent
            {
                { new StringContent(AntiforgeryToken(page)), "__RequestVerificationToken" },
                { new StringContent("acme"), "TenantId" },
                { new StringContent(config), "MetatoolServerConfig", "metatool.ini" }
            };
            var response = await client.PostAsync("/ConfigureCaltanorServer?handler=ImportFromMetatoolConfig", form);
            return await response.Content.ReadAsStringAsync();
        }

        // The sample's values are copied into the page's URI fields, which the two asserts read
        // back as input values.
        var imported = await ImportAsync(AgentTests.SampleMetatoolConfig);
        Assert.Contains("name=\"OwinPublicUri\" value=\"https://mt-host:8102\"", imported);
        Assert.Contains("name=\"WebConsoleUri\" value=\"http://localhost:8103\"", imported);
        // A config holding only one key yields a comma-separated list of the keys it lacks, in
        // this order.
        Assert.Contains("ObjektLoader:Port, OwinServer:PortPublic, WebConsole:Port", await ImportAsync("[OwinServer]\nPortPrivate=1"));

        // startupCode: 503 configures the console server started here; the page then reports it as
        // reachable but still starting, with its version.
        var (console, consoleAddress) = await TestWeb.StartAsync(AgentTests.WebConsole(startupCode: 503));
        await using var _ = console;
        // Only the console URI points at a live server; the other three use an unused loopback
        // port.
        var checkedPage = await PostFormAsync(client, "/ConfigureCaltanorServer?tenantId=acme", "CheckConnection", new()
        {
            ["TenantId"] = "acme", ["OwinPrivateUri"] = "http://127.0.0.1:9/a", ["OwinPublicUri"] = "http://127.0.0.1:9/b",
            ["ObjectLoaderUri"] = "http://127.0.0.1:9/c", ["WebConsoleUri"] = consoleAddress
        });
        Assert.Contains("Server is reachable and starting (version 10.2.1)", await checkedPage.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_saved_CALTANOR_Server_is_stored_with_its_four_URIs_and_Delete_removes_it()
    {
        using var client = NewClient();
        // Saving creates the server target on the stored connector with all four URIs as posted.
        await SaveCaltanorServerAsync(client, "acme", "http://127.0.0.1:9/console");
        var saved = seeded.StoredData.ConnectorConfigs.Single().CaltanorServerTarget!;
        Assert.Equal(("http://127.0.0.1:9/private", "http://127.0.0.1:9/public", "http://127.0.0.1:9/loader", "http://127.0.0.1:9/console"),
            (saved.OwinPrivateUri, saved.OwinPublicUri, saved.ObjectLoaderUri, saved.WebConsoleUri));

        // The delete handler sets the stored server target back to null.
        await PostFormAsync(client, "/ConfigureCaltanorServer?tenantId=acme", "DeleteCaltanorServer", new() { ["tenantId"] = "acme" });
        Assert.Null(seeded.StoredData.ConnectorConfigs.Single().CaltanorServerTarget);
    }
}
