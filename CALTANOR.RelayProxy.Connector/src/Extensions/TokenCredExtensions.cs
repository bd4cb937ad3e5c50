/*
 * Token expiry checks that treat a credential as expired five minutes early. They read the time
 * from a TimeProvider, so tests can control the clock.
 */
using CALTANOR.RelayProxy.Connector.Models;

namespace CALTANOR.RelayProxy.Connector.Extensions;

public static class TokenCredExtensions
{
    public static bool AccessTokenExpired(this TokenCredentials cred, TimeProvider timeProvider) =>
        cred.AccessTokenExpiration <= timeProvider.GetUtcNow() + safetyMargin;

    public static bool RefreshTokenExpired(this TokenCredentials cred, TimeProvider timeProvider) =>
        cred.RefreshTokenExpiration <= timeProvider.GetUtcNow() + safetyMargin;


    /// <summary>
    /// Returns the time left before the margin. A token expiring in 8 minutes gives 3 minutes, and
    /// one expiring in 4 minutes gives zero rather than a negative span.
    /// </summary>
    public static TimeSpan GetAccessTokenExpiration(this TokenCredentials cred, TimeProvider timeProvider)
    {
        var now = timeProvider.GetUtcNow().UtcDateTime;
        var expiresAtWithMargin = now + safetyMargin;

        var remainderUntilExpiration = cred.AccessTokenExpiration - expiresAtWithMargin;

        return remainderUntilExpiration < TimeSpan.Zero
            ? TimeSpan.Zero
            : remainderUntilExpiration;
    }

    private static readonly TimeSpan safetyMargin = TimeSpan.FromMinutes(5);
}
