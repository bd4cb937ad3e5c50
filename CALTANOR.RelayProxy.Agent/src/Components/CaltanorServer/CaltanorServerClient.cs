/*
 * Collects a status snapshot of a CALTANOR server by sending four GET requests to its web console
 * and folding the answers into a CaltanorServerTelemetryDto. Three of the requests go to probe
 * endpoints and one goes to an info page. The public entry point caches one result per console URI
 * in IMemoryCache, for a duration read from AgentOptions. A forced refresh queries the server
 * anyway and overwrites that entry. Below it, CollectServerInfoAsync gathers the raw status codes
 * and the parsed info, GetServerInfoAsync reads the JSON body, and
 * CollectServerTelemetryInnerAsync maps all of that to a status, with transport failures turned
 * into error results instead of exceptions.
 */
using CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry;
using CALTANOR.RelayProxy.Agent.Options;
using CALTANOR.RelayProxy.Utils.Result;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace CALTANOR.RelayProxy.Agent.Components.CaltanorServer;

public class CaltanorServerClient : ICaltanorServerClient
{
    /// <summary>
    /// The prefix is cut from SoftwareVersion to leave the bare version; a value that does not
    /// start with it counts as a parse failure.
    /// </summary>
    private const string VERSION_STRING_PREFIX = "MetaTool Version ";
    private const string CACHE_PREFIX = "caltanor_server_telemetry_ ";

    private readonly HttpClient _client;
    private readonly ILogger<CaltanorServerClient> _logger;
    private readonly IMemoryCache _memoryCache;
    private readonly IOptionsMonitor<AgentOptions> _agentOptionsMonitor;

    public CaltanorServerClient(
        HttpClient client,
        ILogger<CaltanorServerClient> logger,
        IMemoryCache memoryCache,
        IOptionsMonitor<AgentOptions> agentOptionsMonitor)
    {
        _client = client;
        _logger = logger;
        _memoryCache = memoryCache;
        _agentOptionsMonitor = agentOptionsMonitor;
    }

    public async Task<CaltanorServerTelemetryDto> CollectServerTelemetry(
        Uri webConsole,
        bool overrideCache = false,
        CancellationToken cancellationToken = default)
    {
        // A forced refresh skips GetOrCreateAsync and then writes under the same key and duration,
        // so later non-forced calls see this fresh value until it expires.
        if (overrideCache)
        {
            CaltanorServerTelemetryDto collectedTelemetry = await CollectServerTelemetryInnerAsync(webConsole, cancellationToken);

            _memoryCache.Set(GetCacheKey(webConsole), collectedTelemetry, _agentOptionsMonitor.CurrentValue.CaltanorServerTelemetryCacheDuration);

            return collectedTelemetry;
        }

        // Failures become status values rather than exceptions, so a NOT_RESPONDING result is also
        // cached for the full duration. An exception the inner call does not catch, such as a
        // timeout cancellation, caches nothing. IMemoryCache does not serialize concurrent misses,
        // so two callers may both query the server.
        CaltanorServerTelemetryDto? serverTelemetry = await _memoryCache.GetOrCreateAsync(
            GetCacheKey(webConsole),
            async entry =>
            {
                // The duration is read from the options monitor when the entry is created, so a
                // changed setting only affects entries created afterwards.
                entry.AbsoluteExpirationRelativeToNow = _agentOptionsMonitor.CurrentValue.CaltanorServerTelemetryCacheDuration;
                return await CollectServerTelemetryInnerAsync(webConsole, cancellationToken);
            });

        // The factory always returns an object, so this throw is there for the nullable return
        // type of GetOrCreateAsync.
        return serverTelemetry
            ?? throw new InvalidOperationException();
    }

    /// <summary>
    /// Maps the collected metadata to a status through checks in a fixed order, each returning
    /// early: a transport error gives NOT_RESPONDING, missing info gives WEB_CONSOLE_NOT_SUPPORTED,
    /// and then the probe codes decide. For example, live 200, ready 503 and startup 200 pass the
    /// 404 and 503 checks and end as UNHEALTHY, with ServerInfo already filled.
    /// </summary>
    private async Task<CaltanorServerTelemetryDto> CollectServerTelemetryInnerAsync(
        Uri webConsole,
        CancellationToken cancellationToken = default)
    {
        ResultType<CaltanorServerMetadata> serverInfoResult = await CollectServerInfoAsync(webConsole, cancellationToken);

        // FULLY_STARTED is the default, and it survives only if every later check passes.
        var telemetry = new CaltanorServerTelemetryDto
        {
            ServerStatus = CaltanorServerStatusDto.FULLY_STARTED
        };

        if (serverInfoResult.IsError)
        {
            _logger.LogErrorResult(serverInfoResult.Error);
            telemetry.ServerStatus = CaltanorServerStatusDto.NOT_RESPONDING;
            return telemetry;
        }

        // ServerInfo is null when /api/info answered 404 or its body could not be parsed, so both
        // cases report no server info at all.
        if (serverInfoResult.Value.ServerInfo == null)
        {
            telemetry.ServerStatus = CaltanorServerStatusDto.WEB_CONSOLE_NOT_SUPPORTED;
            return telemetry;
        }

        // From here on ServerInfo is set, so every later status still carries the version, the
        // start time converted to UTC, and the path.
        telemetry.ServerInfo = new CaltanorServerInfoDto
        {
            ServerVersion = serverInfoResult.Value.ServerInfo.ServerVersion,
            ServerStartedUtc = serverInfoResult.Value.ServerInfo.StartedAt.UtcDateTime,
            MetatoolInitPath = serverInfoResult.Value.ServerInfo.MetatoolInitPath,
        };

        // A 404 from any probe yields WEB_CONSOLE_NOT_SUPPORTED even when startup answered 503.
        if (serverInfoResult.Value.LivenessProbeResponseCode == HttpStatusCode.NotFound ||
            serverInfoResult.Value.ReadinessProbeResponseCode == HttpStatusCode.NotFound ||
            serverInfoResult.Value.StartupProbeResponseCode == HttpStatusCode.NotFound)
        {
            telemetry.ServerStatus = CaltanorServerStatusDto.WEB_CONSOLE_NOT_SUPPORTED;
            return telemetry;
        }

        // A startup probe answering 503 means STARTING, which takes precedence over the liveness
        // and readiness results.
        if (serverInfoResult.Value.StartupProbeResponseCode == HttpStatusCode.ServiceUnavailable)
        {
            telemetry.ServerStatus = CaltanorServerStatusDto.STARTING;
            return telemetry;
        }

        // Codes below 299 pass, so 200 or 204 count as healthy, while 301 or 500 on either probe
        // makes the server UNHEALTHY; the startup probe is not considered here.
        bool probeOk = (int)serverInfoResult.Value.LivenessProbeResponseCode < 299 &&
                       (int)serverInfoResult.Value.ReadinessProbeResponseCode < 299;

        if (!probeOk)
        {
            telemetry.ServerStatus = CaltanorServerStatusDto.UNHEALTHY;
        }

        return telemetry;
    }

    /// <summary>
    /// Issues the requests one after another: three probes whose codes are recorded whatever they
    /// are, then /api/info, whose outcome decides between full metadata, probe-only metadata and an
    /// error.
    /// </summary>
    private async Task<ResultType<CaltanorServerMetadata>> CollectServerInfoAsync(
        Uri webConsoleUri,
        CancellationToken cancellationToken)
    {
        // The paths below begin with '/', so under standard URI resolution they replace any path
        // in the console URI and address the host root.
        _client.BaseAddress = webConsoleUri;

        try
        {
            // Gather probe info
            using HttpResponseMessage liveProbe = await _client.GetAsync("/probe/live", cancellationToken);
            using HttpResponseMessage readyProbe = await _client.GetAsync("/probe/ready", cancellationToken);
            using HttpResponseMessage startupProbe = await _client.GetAsync("/probe/startup", cancellationToken);

            // Request the caltanor server info
            using HttpResponseMessage response = await _client.GetAsync("/api/info", cancellationToken);

            // A 404 here still counts as success and carries only the probe codes, so the caller
            // reports WEB_CONSOLE_NOT_SUPPORTED rather than NOT_RESPONDING.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                _logger.LogDebug("Unable to get information from {Url} because CALTANOR Server Version is to old", webConsoleUri);

                return Result.Success(new CaltanorServerMetadata
                {
                    StartupProbeResponseCode = startupProbe.StatusCode,
                    ReadinessProbeResponseCode = readyProbe.StatusCode,
                    LivenessProbeResponseCode = liveProbe.StatusCode
                });
            }

            // Any other non-success code from /api/info becomes an error, which the caller reports
            // as NOT_RESPONDING even if the probes answered.
            if (!response.IsSuccessStatusCode)
            {
                return Result.Error<CaltanorServerMetadata>("WebConsole Unavailable")
                    .WithErrorDescription($"WebConsole Info responded with error status code: {response.StatusCode}");
            }

            // Parse content
            ResultType<CaltanorServerInfo> parseResult = await GetServerInfoAsync(response, cancellationToken);

            if (parseResult.IsError)
            {
                _logger.LogDebug(
                    parseResult.Error.Exception,
                    "Unable to parse WebConsole response, likely this CALTANOR Server version is not supported");

                // As in the 404 case, an unexpected or unparsable info body yields success with
                // probe codes only, so the status becomes WEB_CONSOLE_NOT_SUPPORTED.
                return Result.Success(new CaltanorServerMetadata
                {
                    StartupProbeResponseCode = startupProbe.StatusCode,
                    ReadinessProbeResponseCode = readyProbe.StatusCode,
                    LivenessProbeResponseCode = liveProbe.StatusCode
                });
            }

            return Result.Success(new CaltanorServerMetadata
            {
                ServerInfo = parseResult.Value,
                StartupProbeResponseCode = startupProbe.StatusCode,
                ReadinessProbeResponseCode = readyProbe.StatusCode,
                LivenessProbeResponseCode = liveProbe.StatusCode
            });
        }
        catch (HttpRequestException exception)
        {
            // Only HttpRequestException is converted here; other exceptions, including
            // cancellation or a timeout, propagate to the caller.
            _logger.LogError(exception, "Error while sending request to CALTANOR Server Web Console");

            return Result.Error<CaltanorServerMetadata>("WebConsole Unavailable")
                .WithErrorDescription("Error while sending request to the CALTANOR Server WebConsole")
                .WithException(exception);
        }
    }

    /// <summary>
    /// Reads the info body through the source-generated serializer context and turns a null body, a
    /// wrong version format or a JsonException into a "WebConsole Parse Error" result instead of
    /// throwing.
    /// </summary>
    private async Task<ResultType<CaltanorServerInfo>> GetServerInfoAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            CaltanorServerInfoResponseDto? responseDto = await response.Content.ReadFromJsonAsync(
                AgentJsonSerializerContext.Default.CaltanorServerInfoResponseDto,
                cancellationToken);

            if (responseDto == null)
            {
                return Result.Error<CaltanorServerInfo>("WebConsole Parse Error")
                    .WithErrorDescription("WebConsole Info page response was not successful");
            }

            // Example: "MetaTool Version 7.2.1" passes and the slice after the prefix yields
            // "7.2.1", while "Version 7.2.1" fails here.
            if (!responseDto.SoftwareVersion.StartsWith(VERSION_STRING_PREFIX))
            {
                return Result.Error<CaltanorServerInfo>("WebConsole Parse Error")
                    .WithErrorDescription("Server Software Version is not in the expected format");
            }

            var result = new CaltanorServerInfo
            {
                ServerVersion = responseDto.SoftwareVersion[VERSION_STRING_PREFIX.Length..],
                StartedAt = responseDto.ServerStarted,
                MetatoolInitPath = responseDto.MetaToolPath
            };
            return Result.Success(result);
        }
        catch (JsonException jsonException)
        {
            return Result.Error<CaltanorServerInfo>("WebConsole Parse Error")
                .WithErrorDescription("WebConsole Info page response was not successful")
                .WithException(jsonException);
        }
    }

    /// <summary>
    /// Each distinct console URI string, as formatted by Uri.ToString, gets its own cache entry.
    /// </summary>
    private static string GetCacheKey(Uri webConsole)
    {
        return $"{CACHE_PREFIX}_{webConsole}";
    }
}

/// <summary>
/// Parsed form of the info page, with the version prefix already removed.
/// </summary>
public class CaltanorServerInfo
{
    public required string ServerVersion { get; init; }

    public required DateTimeOffset StartedAt { get; init; }

    public string? MetatoolInitPath { get; init; }
}

/// <summary>
/// Probe status codes, plus the info page content when that page was found and parsed; ServerInfo
/// stays null otherwise.
/// </summary>
public class CaltanorServerMetadata
{
    public CaltanorServerInfo? ServerInfo { get; init; }

    public required HttpStatusCode StartupProbeResponseCode { get; init; }

    public required HttpStatusCode ReadinessProbeResponseCode { get; init; }

    public required HttpStatusCode LivenessProbeResponseCode { get; init; }
}

/// <summary>
/// Shape of the /api/info JSON body, with property names matched as given in JsonPropertyName.
/// </summary>
public class CaltanorServerInfoResponseDto
{
    [System.ComponentModel.DataAnnotations.Required]
    [System.Text.Json.Serialization.JsonPropertyName("SoftwareVersion")]
    public required string SoftwareVersion { get; init; }

    [System.ComponentModel.DataAnnotations.Required]
    [System.Text.Json.Serialization.JsonPropertyName("MetaToolPath")]
    public required string MetaToolPath { get; init; }

    [System.ComponentModel.DataAnnotations.Required]
    [System.Text.Json.Serialization.JsonPropertyName("ServerStarted")]
    public required DateTimeOffset ServerStarted { get; init; }
}
