/*
 * Immutable access and refresh tokens for one client, each paired with its expiry time.
 */
using System;

namespace CALTANOR.RelayProxy.Connector.Models;

public class TokenCredentials
{
    public required string AccessToken { get; init; }
    public required string ClientId { get; init; }
    public required string RefreshToken { get; init; }
    public required DateTime RefreshTokenExpiration { get; init; }
    public required DateTime AccessTokenExpiration { get; init; }
}
