/*
 * Runs the agent's parts against small local HTTP servers and fixed inputs. Each fake server comes
 * from TestWeb.StartAsync together with its address and is disposed when its test ends. The
 * agent's options are handed in through FixedOptionsMonitor, and its clock through a TimeProvider
 * subclass. Only the first test starts the whole agent through Program.Main; the others build
 * single classes directly.
 */
using CALTANOR.RelayProxy.Agent;
using CALTANOR.RelayProxy.Agent.Components.CaltanorServer;
using CALTANOR.RelayProxy.Agent.Components.Health.Checks.Agent;
using CALTANOR.RelayProxy.Agent.Components.Persistence;
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;
using CALTANOR.RelayProxy.Agent.Components.Webinterface;
using CALTANOR.RelayProxy.Agent.Options;
using CALTANOR.RelayProxy.Shared;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Update;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CALTANOR.RelayProxy.Tests;

/// <summary>
/// The agent program started through its real Program, with a temporary data folder.
/// </summary>
public sealed class AgentFactory : WebApplicationFactory<Agent.Program>
{
    /// <summary>
    /// Each factory has its own data folder, given to the agent as its connector data path;
    /// StoredData reads that same folder back.
    /// </summary>
    public string DataDirectory { get; } = TestWeb.NewTempDirectory();
    /// <summary>
    /// This can be changed before the server starts. The default, port 1 on loopback, is also the
    /// address that later assertions treat as not responding.
    /// </summary>
    public string RelayBaseUrl { get; set; } = "http://127.0.0.1:1";

    protected override void ConfigureWebHost(Microsoft.AspNetCore.Hosting.IWebHostBuilder builder)
    {
        // The settings go in through the web host builder, so Program.Main runs unchanged and
        // reads these paths and this relay URL from configuration.
        builder.UseSetting("Agent:ConnectorDataPath", DataDirectory);
        builder.UseSetting("Agent:ConnectorLogsPath", Path.Combine(DataDirectory, "Logs"));
        builder.UseSetting("Agent:RelayBaseUrl", RelayBaseUrl);
    }

    /// <summary>
    /// Every access builds a new AgentDataStorage on the folder and waits synchronously for its
    /// data, so it sees what the agent stored.
    /// </summary>
    public AgentData StoredData => new AgentDataStorage(DataDirectory).GetDataAsync().GetAwaiter().GetResult();
}

public class AgentTests
{
    [Fact]
    public async Task Agent_starts_through_Program_and_serves_its_web_interface_on_loopback()
    {
        await using var factory = new AgentFactory();
        // UseKestrel swaps the in-memory test server for a real Kestrel, which the test needs
        // because it connects over a socket to the port the agent chose.
        factory.UseKestrel();
        factory.StartServer();

        // Dynamic port mode: the chosen port is stored in data.json and Kestrel listens there.
        var port = factory.StoredData.AgentSettings.WebInterface.CurrentDynamicPort;
        Assert.NotEqual(0, port);
        using var client = new HttpClient();
        var response = await client.GetAsync($"http://127.0.0.1:{port}/");
        // Any status other than 500, including 404, shows that Kestrel listens on the stored port
        // and the request went through the pipeline.
        Assert.NotEqual(HttpStatusCode.InternalServerError, response.StatusCode);
    }

    [Fact]
    public void GetBindingPort_follows_the_port_mode()
    {
        // Port 0 lets the operating system pick a free port, and the listener keeps that port
        // occupied for the whole test.
        using var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();
        var takenPort = ((IPEndPoint)taken.LocalEndpoint).Port;

        // Manual mode without an OverridePort is rejected with ArgumentException. An occupied
        // manual port throws SocketException instead of falling back to another port.
        Assert.Throws<ArgumentException>(() => new WebInterface { PortMode = WebInterfacePortMode.MANUAL }.GetBindingPort());
        Assert.Throws<SocketException>(() => new WebInterface { PortMode = WebInterfacePortMode.MANUAL, OverridePort = takenPort }.GetBindingPort());

        // A default WebInterface yields a free port, and handing that port back, as the manual
        // port or as the stored dynamic port, returns it unchanged. A stored dynamic port that is
        // occupied is replaced by a different one.
        var free = new WebInterface().GetBindingPort();
        Assert.Equal(free, new WebInterface { PortMode = WebInterfacePortMode.MANUAL, OverridePort = free }.GetBindingPort());
        Assert.Equal(free, new WebInterface { CurrentDynamicPort = free }.GetBindingPort());
        Assert.NotEqual(takenPort, new WebInterface { CurrentDynamicPort = takenPort }.GetBindingPort());
    }

    [Fact]
    public async Task AgentDataStorage_round_trips_settings_and_update_window_times()
    {
        var dir = TestWeb.NewTempDirectory();
        var storage = new AgentDataStorage(dir);
        var data = await storage.GetDataAsync();
        // The start lies after the stop, giving a window across midnight, and the stop carries
        // seconds so that the round trip covers them too.
        data.AgentSettings.AgentUpdate.UpdateWindowsStart = new TimeOnly(22, 15);
        data.AgentSettings.AgentUpdate.UpdateWindowStop = new TimeOnly(3, 45, 10);
        data.AgentSettings.WebInterface.PortMode = WebInterfacePortMode.MANUAL;
        data.AgentSettings.WebInterface.OverridePort = 8123;
        await storage.SaveChangesAsync();

        // The times are written as text with seconds, so 22:15 appears as "22:15:00" in data.json.
        Assert.Contains("\"22:15:00\"", File.ReadAllText(Path.Combine(dir, "data.json")));
        var reloaded = await new AgentDataStorage(dir).GetDataAsync();
        // The reloaded settings must be equal to the saved ones by Equals, and the revision id
        // must survive the save and reload unchanged.
        Assert.Equal(data.AgentSettings, reloaded.AgentSettings);
        Assert.Equal(data.RevisionId, reloaded.RevisionId);
    }

    /// <summary>
    /// Both the clock and the local zone are fixed to UTC, so IsMaintenanceWindow sees exactly the
    /// given time of day on any machine.
    /// </summary>
    private sealed class FixedTime(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
        public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
    }

    /// <summary>
    /// A start later than the stop is read as a window across midnight: 23:00 to 02:00 contains
    /// 23:30 and 01:00 but not 12:00. A start before the stop is a same-day window: 01:00 to 05:30
    /// contains 03:00 but not 06:00.
    /// </summary>
    [Theory]
    [InlineData("23:00", "02:00", "23:30", true)]
    [InlineData("23:00", "02:00", "01:00", true)]
    [InlineData("23:00", "02:00", "12:00", false)]
    [InlineData("01:00", "05:30", "03:00", true)]
    [InlineData("01:00", "05:30", "06:00", false)]
    public void IsMaintenanceWindow_handles_windows_across_midnight(string start, string stop, string now, bool expected)
    {
        var settings = new AgentSettings { AgentUpdate = new AgentUpdateSettings { UpdateWindowsStart = TimeOnly.Parse(start), UpdateWindowStop = TimeOnly.Parse(stop) } };
        // The time of day is added to a fixed midnight in UTC; for "01:00" that gives 01:00 UTC on
        // that day.
        var time = new FixedTime(new DateTimeOffset(2026, 3, 4, 0, 0, 0, TimeSpan.Zero) + TimeOnly.Parse(now).ToTimeSpan());
        Assert.Equal(expected, settings.IsMaintenanceWindow(time));
    }

    /// <summary>
    /// startupCode decides what the startup probe answers, and hasInfo decides whether /api/info
    /// exists at all, so each server status can be produced. The info text carries a "MetaTool
    /// Version " prefix and a start time at +02:00.
    /// </summary>
    internal static Action<WebApplication> WebConsole(int startupCode = 200, bool hasInfo = true) => app =>
    {
        app.MapGet("/probe/startup", () => Results.StatusCode(startupCode));
        app.MapGet("/probe/ready", () => Results.Ok());
        app.MapGet("/probe/live", () => Results.Ok());
        if (hasInfo)
            app.MapGet("/api/info", () => Results.Text("""{"SoftwareVersion":"MetaTool Version 10.2.1","MetaToolPath":"C:\\mt\\metatool.ini","ServerStarted":"2026-01-02T10:00:00+02:00"}""", "application/json"));
    };

    /// <summary>
    /// Each call builds a client with a fresh MemoryCache, so nothing one client caches can carry
    /// over to the next server.
    /// </summary>
    private static CaltanorServerClient NewServerClient() => new(new HttpClient(), NullLogger<CaltanorServerClient>.Instance,
        new MemoryCache(new MemoryCacheOptions()),
        new FixedOptionsMonitor<AgentOptions>(new AgentOptions { RelayBaseUrl = "http://127.0.0.1:1", WebInterfaceShortcut = new() }));

    [Fact]
    public async Task CaltanorServerClient_reports_the_status_the_web_console_gives()
    {
        var (good, goodAddress) = await TestWeb.StartAsync(WebConsole());
        var (old, oldAddress) = await TestWeb.StartAsync(WebConsole(hasInfo: false));
        var (starting, startingAddress) = await TestWeb.StartAsync(WebConsole(startupCode: 503));
        await using var _ = good; await using var __ = old; await using var ___ = starting;

        // The version is the part after "MetaTool Version ", and the start time of 10:00 at +02:00
        // comes back as 08:00 UTC.
        var telemetry = await NewServerClient().CollectServerTelemetry(new Uri(goodAddress), true);
        Assert.Equal(CaltanorServerStatusDto.FULLY_STARTED, telemetry.ServerStatus);
        Assert.Equal("10.2.1", telemetry.ServerInfo!.ServerVersion);
        Assert.Equal(new DateTime(2026, 1, 2, 8, 0, 0), telemetry.ServerInfo.ServerStartedUtc);

        // With the probes working but no /api/info, the status is WEB_CONSOLE_NOT_SUPPORTED. A
        // startup probe answering 503 gives STARTING, and a refused connection on port 1 gives
        // NOT_RESPONDING.
        Assert.Equal(CaltanorServerStatusDto.WEB_CONSOLE_NOT_SUPPORTED, (await NewServerClient().CollectServerTelemetry(new Uri(oldAddress), true)).ServerStatus);
        Assert.Equal(CaltanorServerStatusDto.STARTING, (await NewServerClient().CollectServerTelemetry(new Uri(startingAddress), true)).ServerStatus);
        Assert.Equal(CaltanorServerStatusDto.NOT_RESPONDING, (await NewServerClient().CollectServerTelemetry(new Uri("http://127.0.0.1:1"), true)).ServerStatus);
    }

    /// <summary>
    /// Clients whose requests to the silent server time out after half a second, through an HttpClient of their own,
    /// while the other requests take as long as a busy machine needs.
    /// </summary>
    private sealed class SilentServerTimeoutClients(string silentAddress) : IHttpClientFactory
    {
        /// <summary>
        /// Every client name gets the same kind of handler, so whichever named client a check asks
        /// for goes through the silent-server routing.
        /// </summary>
        public HttpClient CreateClient(string name) => new(new SilentServerTimeoutHandler(new Uri(silentAddress)));

        private sealed class SilentServerTimeoutHandler(Uri silentServer) : DelegatingHandler(new SocketsHttpHandler())
        {
            /// <summary>
            /// The silent server never answers, so this client's 500 ms timeout turns its requests
            /// into a quick TaskCanceledException.
            /// </summary>
            private readonly HttpClient shortTimeoutClient = new() { Timeout = TimeSpan.FromMilliseconds(500) };

            /// <summary>
            /// Hosts are matched by host and port. A new message carrying only the method and URI
            /// is sent because the outer HttpClient has already marked the original as sent, and a
            /// second HttpClient would refuse it; headers and content are dropped.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
                request.RequestUri!.Authority == silentServer.Authority
                    ? shortTimeoutClient.SendAsync(new HttpRequestMessage(request.Method, request.RequestUri), cancellationToken)
                    : base.SendAsync(request, cancellationToken);
        }
    }

    [Fact]
    public async Task Agent_health_checks_report_a_relay_that_times_out_or_answers_without_JSON_instead_of_throwing()
    {
        // The first server holds each request open until the client gives up. The second answers
        // the version endpoint with HTML instead of JSON. The third announces version 9.0 with a
        // download URL on the silent server.
        var (silent, silentAddress) = await TestWeb.StartAsync(app => app.Run(context => Task.Delay(Timeout.Infinite, context.RequestAborted)));
        var (relay, relayAddress) = await TestWeb.StartAsync(app =>
            app.MapGet("/api/v1/agent/version/latest", () => Results.Text("<html>proxy sign-in</html>", "text/html")));
        var (updates, updatesAddress) = await TestWeb.StartAsync(app =>
            app.MapGet("/api/v1/agent/version/latest", () => Results.Json(new LatestAgentVersionResponseDto
            {
                LatestAgentVersion = new AgentVersionDto
                {
                    Version = new Version(9, 0), GithubTagName = "v9.0", DownloadUrl = new Uri(new Uri(silentAddress), "/setup.exe"),
                    Status = AgentVersionStatusDto.AVAILABLE, Type = AgentVersionTypeDto.STABLE, CreatedAt = DateTime.UtcNow
                }
            }, SharedJsonSerializerContext.Default.LatestAgentVersionResponseDto)));
        await using var _ = silent; await using var __ = relay; await using var ___ = updates;
        static FixedOptionsMonitor<AgentOptions> Relay(string address) => new(new AgentOptions { RelayBaseUrl = address, WebInterfaceShortcut = new() });
        var clients = new SilentServerTimeoutClients(silentAddress);

        // Each failure has to come back as a status rather than an exception. A timed-out relay
        // gives CRITICAL, a non-JSON answer gives SKIPPED, and version 9.0 with its download on
        // the silent server gives DEGRADED.
        Assert.Equal(HealthCheckStatusDto.CRITICAL, (await new ServerConnectionCheck(clients, Relay(silentAddress)).CheckHealthAsync(true)).HealthCheckStatus);
        Assert.Equal(HealthCheckStatusDto.SKIPPED, (await new AgentUpdateCheck(clients, Relay(relayAddress)).CheckHealthAsync(true)).HealthCheckStatus);
        Assert.Equal(HealthCheckStatusDto.DEGRADED, (await new AgentUpdateCheck(clients, Relay(updatesAddress)).CheckHealthAsync(true)).HealthCheckStatus);
    }

    /// <summary>
    /// The sample mixes a comment line, spaces around "=" for PortPublic, HTTPSEnabled=1 for the
    /// loader and the wildcard "*" as the console's server.
    /// </summary>
    internal const string SampleMetatoolConfig = """
        ; sample
        [ObjektLoader]
        Server=mt-host
        Port=8100
        HTTPSEnabled=1
        [OwinServer]
        PortPrivate=8101
        PortPublic = 8102
        [WebConsole]
        Server=*
        Port=8103
        """;

    [Fact]
    public async Task MetatoolConfigParser_reads_the_ports_and_reports_missing_keys()
    {
        static Task<Utils.Result.ResultType<MetatoolPortConfig>> Parse(string config) =>
            MetatoolConfigParser.ParseAsync(new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(config))));
        var parsed = await Parse(SampleMetatoolConfig);
        Assert.True(parsed.IsSuccess);
        var target = parsed.Value.ToCaltanorServerTarget();
        // The loader's host and HTTPS setting carry over to both Owin endpoints, while the console
        // stays on http and its "*" becomes localhost.
        Assert.Equal(("https://mt-host:8100", "https://mt-host:8101", "https://mt-host:8102", "http://localhost:8103"),
            (target.ObjectLoaderUri, target.OwinPrivateUri, target.OwinPublicUri, target.WebConsoleUri));

        // The loader's wildcard (all interfaces) is reached on localhost, by the Owin endpoints and the console fallback too.
        var wildcard = (await Parse("[ObjektLoader]\nServer=*\nPort=1\n[OwinServer]\nPortPrivate=2\nPortPublic=3\n[WebConsole]\nPort=4")).Value!.ToCaltanorServerTarget();
        // Without HTTPSEnabled, every endpoint is http.
        Assert.Equal(("http://localhost:1", "http://localhost:2", "http://localhost:3", "http://localhost:4"),
            (wildcard.ObjectLoaderUri, wildcard.OwinPrivateUri, wildcard.OwinPublicUri, wildcard.WebConsoleUri));

        // Both missing ports are reported in one message, while ObjektLoader:Server is not named,
        // so only the ports count as required here.
        var missing = await Parse("[OwinServer]\nPortPrivate=1\nPortPublic=2");
        Assert.True(missing.IsError);
        Assert.Equal("The following keys are missing in the metatool.ini file: ObjektLoader:Port, WebConsole:Port", missing.Error.Description);
    }
}
