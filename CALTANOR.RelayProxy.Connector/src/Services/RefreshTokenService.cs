/*
 * Background job that refreshes the token when it has expired and schedules its next run from the
 * delay the refresh client returns, never sooner than one minute.
 */
using CALTANOR.RelayProxy.Connector.Clients;
using CALTANOR.RelayProxy.Utils.RelayBackgroundJob;
using Microsoft.Extensions.DependencyInjection;

namespace CALTANOR.RelayProxy.Connector.Services;

internal class RefreshTokenService : IRelayBackgroundJob<RefreshTokenService>
{
    private static readonly TimeSpan minRefreshDelay = TimeSpan.FromMinutes(1);
    private readonly RefreshTokenClient tokenClient;

    public RefreshTokenService(RefreshTokenClient tokenClient)
    {
        this.tokenClient = tokenClient;
        this.Delay = minRefreshDelay;
    }

    public TimeSpan Delay { get; private set; }

    public async Task RunCycleAsync(IServiceScope sc, CancellationToken cancellationToken)
    {
        this.Delay = await this.tokenClient.RefreshTokenIfExpiredAsync(cancellationToken);

        // Clamps short waits: a returned 20 seconds becomes 1 minute, while 10 minutes stays as
        // is.
        if (this.Delay < minRefreshDelay)
        {
            this.Delay = minRefreshDelay;
        }
    }
}
