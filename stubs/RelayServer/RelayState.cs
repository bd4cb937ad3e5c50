// Stand-in for the cloud relay server (not part of this repository): the tokens, one-time tokens,
// telemetry and tunnels it keeps, all in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry;
using CALTANOR.RelayProxy.Shared.DTO.Authentication;

namespace CALTANOR.RelayProxy.Stubs.RelayServer;

public class RelayOptions
{
    public TimeSpan AccessTokenLifetime { get; set; } = TimeSpan.FromHours(1);
    public TimeSpan RefreshTokenLifetime { get; set; } = TimeSpan.FromDays(30);
    public TimeSpan OneTimeTokenLifetime { get; set; } = TimeSpan.FromHours(1);
    public int WebSocketConnections { get; set; } = 2;
    public List<RelayClient> Clients { get; set; } = [];
    public List<RelayAgentVersion> AgentVersions { get; set; } = [];
}

public class RelayClient
{
    public string ClientId { get; set; } = "";
    public string SecretSha512 { get; set; } = "";
}

public class RelayAgentVersion
{
    public string Version { get; set; } = "";
    public string Type { get; set; } = "STABLE";
}

/// <summary>
/// One issued token pair; the refresh token is null for client credentials.
/// </summary>
public record Grant(string ClientId, string Scope, string AccessToken, DateTime AccessExpiration, string? RefreshToken, DateTime RefreshExpiration);

public record IssuedOneTimeToken(string Token, Guid Id, string TenantId, DateTime Expiration)
{
    public bool Consumed { get; set; }
}

public class RelayState(RelayOptions options, TimeProvider time)
{
    private readonly ConcurrentDictionary<string, Grant> byAccessToken = new();
    private readonly ConcurrentDictionary<string, Grant> byRefreshToken = new();
    private readonly object sync = new();

    public ConcurrentDictionary<string, IssuedOneTimeToken> OneTimeTokens { get; } = new();
    public ConcurrentDictionary<string, AgentTelemetryRequestDto> LastTelemetry { get; } = new();
    public ConcurrentDictionary<string, ConcurrentDictionary<Tunnel, byte>> Tunnels { get; } = new(StringComparer.OrdinalIgnoreCase);

    public TokenResponseDto Issue(string clientId, string scope, bool withRefreshToken)
    {
        var now = time.GetUtcNow().UtcDateTime;
        var grant = new Grant(clientId, scope, NewSecret(), now + options.AccessTokenLifetime,
            withRefreshToken ? NewSecret() : null, now + options.RefreshTokenLifetime);
        byAccessToken[grant.AccessToken] = grant;
        if (grant.RefreshToken != null)
            byRefreshToken[grant.RefreshToken] = grant;
        return new TokenResponseDto
        {
            AccessToken = grant.AccessToken,
            ClientId = clientId,
            Scope = scope,
            ExpirationTime = grant.AccessExpiration,
            ExpirationTimeUnixSeconds = new DateTimeOffset(grant.AccessExpiration).ToUnixTimeSeconds(),
            ExpirationTimeSeconds = options.AccessTokenLifetime.TotalSeconds,
            RefreshToken = grant.RefreshToken,
            RefreshTokenExpirationTime = grant.RefreshExpiration
        };
    }

    /// <summary>
    /// Replaces the pair of a known, unexpired refresh token with a new one; null when refused.
    /// </summary>
    public TokenResponseDto? Refresh(string refreshToken, string clientId)
    {
        lock (sync)
        {
            if (!byRefreshToken.TryGetValue(refreshToken, out var grant) || grant.ClientId != clientId
                || grant.RefreshExpiration <= time.GetUtcNow().UtcDateTime)
                return null;
            byRefreshToken.TryRemove(refreshToken, out _);
            byAccessToken.TryRemove(grant.AccessToken, out _);
            return Issue(grant.ClientId, grant.Scope, true);
        }
    }

    /// <summary>
    /// The grant of the request's access token ("Bearer x" or the bare token) when it is known,
    /// unexpired and of the scope.
    /// </summary>
    public Grant? Authenticate(HttpContext context, string scope)
    {
        var header = context.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..] : header;
        return byAccessToken.TryGetValue(token, out var grant) && grant.Scope == scope
               && grant.AccessExpiration > time.GetUtcNow().UtcDateTime ? grant : null;
    }

    private static string NewSecret() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
