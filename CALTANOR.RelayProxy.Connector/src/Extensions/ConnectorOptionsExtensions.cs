/*
 * Picks a random retry delay in whole seconds between the configured minimum and maximum retry
 * delays.
 */
using System;
using CALTANOR.RelayProxy.Connector.Options;

namespace CALTANOR.RelayProxy.Connector.Extensions;

public static class ConnectorOptionsExtensions
{
    public static TimeSpan GetRandomDelay(this ConnectorOptions options)
    {
        var min = options.RequestRetryDelayMin.TotalSeconds;
        var max = options.RequestRetryDelayMax.TotalSeconds;

        // Fractional seconds are truncated and the upper bound is exclusive, so a 2s to 5s range
        // yields 2, 3 or 4 seconds; equal bounds always return the minimum.
        return TimeSpan.FromSeconds(Random.Shared.Next((int)min, (int)max));
    }
}
