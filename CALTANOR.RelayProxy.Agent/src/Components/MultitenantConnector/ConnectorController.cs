/*
 * Manages per-tenant connectors by combining the persisted agent data from the data repository
 * with the live hosts from the host repository. Stored ConnectorConfig entries are found by tenant
 * id, ignoring case, changed in place and written back with SaveChangesAsync. Starting, stopping
 * and restarting go through the host repository. Registration exchanges a one-time token for
 * tenant credentials, and also for agent credentials when the agent has no valid token yet. Status
 * reports pair each stored config with its host, if any.
 */
using CALTANOR.RelayProxy.Agent.Components.Persistence;
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;
using CALTANOR.RelayProxy.Agent.Components.ServerCommunication;
using CALTANOR.RelayProxy.Agent.Interfaces;
using CALTANOR.RelayProxy.Shared.DTO.Authentication.OneTimeToken;
using CALTANOR.RelayProxy.Utils;

namespace CALTANOR.RelayProxy.Agent.Components.MultitenantConnector;

public class ConnectorController(
    IDataRepository<AgentData> dataRepository,
    AgentAuthClientFactory agentClientFactory,
    OneTimeTokenClient oneTimeTokenClient,
    TimeProvider timeProvider,
    IConnectorHostRepository<ConnectorConfig, ConnectorHost> hostRepository
)
{
    public async Task<IReadOnlyList<ConnectorContext>> GetAllConnectorsAsync(
        CancellationToken cancellationToken = default
    )
    {
        var config = await dataRepository.GetDataAsync(cancellationToken);
        var hosts = hostRepository.GetAllHosts();
        var result = new List<ConnectorContext>();

        // Builds one context per stored config, in stored order, and looks up hosts by TenantId in
        // the dictionary returned by GetAllHosts.
        foreach (var connectorConfig in config.ConnectorConfigs)
        {
            var host = hosts.TryGetValue(connectorConfig.TenantId, out var h) ? h : null;

            // A disabled config is reported STOPPED with no Host and zero connections, even if a
            // host for that tenant still exists. An enabled config without a host is also reported
            // STOPPED.
            if (!connectorConfig.Enabled || host == null)
            {
                result.Add(
                    new ConnectorContext
                    {
                        Config = connectorConfig,
                        Info = new ConnectorInfo
                        {
                            Status = ConnectorStatus.STOPPED,
                            ConnectionCount = 0,
                        },
                    }
                );
                continue;
            }

            // An enabled config with a host is RUNNING when the host reports that it is running,
            // otherwise DISCONNECTED, and carries the live tunnel connection count.
            var status = host.IsRunning()
                ? ConnectorStatus.RUNNING
                : ConnectorStatus.DISCONNECTED;
            result.Add(
                new ConnectorContext
                {
                    Config = connectorConfig,
                    Host = host,
                    Info = new ConnectorInfo
                    {
                        Status = status,
                        ConnectionCount = host.GetTunnelConnectionCount(),
                    },
                }
            );
        }

        return result;
    }

    public async Task StopConnectorAsync(
        string tenantId,
        CancellationToken cancellationToken = default
    )
    {
        var connectorConfig = await GetConnectorConfigAsync(tenantId, cancellationToken);
        // Throws when no stored config matches the tenant id, which is compared ignoring case.
        if (connectorConfig == null)
        {
            throw new InvalidOperationException($"Connector config for tenant {tenantId} not found");
        }

        // Only update config if it's not already disabled
        if (connectorConfig.Enabled)
        {
            connectorConfig.Enabled = false;
            await dataRepository.SaveChangesAsync(cancellationToken);
        }

        // The host is stopped even when the config was already disabled. It is called with the
        // stored TenantId, whose casing may differ from the argument.
        await hostRepository.StopAsync(connectorConfig.TenantId, cancellationToken);
    }

    public async Task StartConnectorAsync(
        string tenantId,
        CancellationToken cancellationToken = default
    )
    {
        var connectorConfig = await GetConnectorConfigAsync(tenantId, cancellationToken);
        if (connectorConfig == null)
        {
            throw new InvalidOperationException($"Connector config for tenant {tenantId} not found");
        }

        // Only update config if it's not already enabled
        if (!connectorConfig.Enabled)
        {
            connectorConfig.Enabled = true;
            await dataRepository.SaveChangesAsync(cancellationToken);
        }

        // StartAsync receives the stored config instance, which by now has Enabled set to true and
        // has been saved.
        await hostRepository.StartAsync(connectorConfig, cancellationToken);
    }

    public async Task<string> AddConnectorAsync(
        string oneTimeToken,
        CancellationToken cancellationToken = default
    )
    {
        var config = await dataRepository.GetDataAsync(cancellationToken);
        // Whether the saved agent token is still valid decides whether the exchange below also
        // asks for an agent token.
        var isAgentAuthenticated = await config.IsAgentTokenValidAsync(
            agentClientFactory,
            timeProvider,
            cancellationToken
        );

        var tokenResponse = await oneTimeTokenClient.ExchangeOneTimeTokenAsync(
            new OttAuthRequestDto { OneTimeToken = oneTimeToken },
            includeAgentToken: !isAgentAuthenticated,
            cancellationToken
        );

        // Check if the connector is already registered
        if (
            config.ConnectorConfigs.Any(x =>
                string.Equals(
                    x.TenantId,
                    tokenResponse.TenantToken.ClientId,
                    StringComparison.OrdinalIgnoreCase
                )
            )
        )
        {
            // The tenant's ClientId from the exchange becomes the TenantId. A second registration
            // of the same tenant, in any letter case, is rejected here, after the exchange has
            // already run.
            throw new InvalidOperationException(
                $"Connector config for tenant {tokenResponse.TenantToken.ClientId} already exists"
            );
        }

        // The tenant refresh token, and the agent refresh token when one was requested, must both
        // be present. A missing one throws before anything is saved.
        if (tokenResponse.TenantToken.RefreshToken is null)
        {
            throw new InvalidOperationException("Expected a refresh token");
        }

        // We received agent credentials from initial registration, so save them for later
        if (!isAgentAuthenticated)
        {
            if (tokenResponse.AgentToken?.RefreshToken is null)
            {
                throw new InvalidOperationException("Expected to get an agent token");
            }
            // Agent credentials are replaced only when the agent was not authenticated; otherwise
            // the existing ones are kept.
            config.AgentCredentials =
                new Connector.Models.TokenCredentials
                {
                    AccessToken = tokenResponse.AgentToken.AccessToken,
                    RefreshToken = tokenResponse.AgentToken.RefreshToken,
                    ClientId = tokenResponse.AgentToken.ClientId,
                    RefreshTokenExpiration = tokenResponse.AgentToken.RefreshTokenExpirationTime,
                    AccessTokenExpiration = tokenResponse.AgentToken.ExpirationTime,
                };
        }

        var tokens =
            new Connector.Models.TokenCredentials
            {
                AccessToken = tokenResponse.TenantToken.AccessToken,
                RefreshToken = tokenResponse.TenantToken.RefreshToken,
                ClientId = tokenResponse.TenantToken.ClientId,
                RefreshTokenExpiration = tokenResponse.TenantToken.RefreshTokenExpirationTime,
                AccessTokenExpiration = tokenResponse.TenantToken.ExpirationTime,
            };

        if (config.ConnectorConfigs.Any(x => x.TenantId == tokens.ClientId))
        {
            throw new InvalidOperationException(
                $"Connector config for tenant {tokens.ClientId} already exists"
            );
        }

        // Save as disabled by default
        config.ConnectorConfigs.Add(
            new ConnectorConfig
            {
                TenantId = tokens.ClientId,
                Credentials = tokens,
                Enabled = false,
                Targets = [],
            }
        );

        // The new config and any new agent credentials are persisted in one SaveChangesAsync call.
        // The new connector has no targets and is not started here.
        await dataRepository.SaveChangesAsync(cancellationToken);

        // The returned tenant id is the key that the other methods of this controller take.
        return tokens.ClientId;
    }

    public async Task DeleteConnectorAsync(
        string tenantId,
        CancellationToken cancellationToken = default
    )
    {
        var config = await dataRepository.GetDataAsync(cancellationToken);
        if (config == null)
        {
            throw new InvalidOperationException("Config not found");
        }

        var connectorConfig = config.ConnectorConfigs.SingleOrDefault(x =>
            string.Equals(x.TenantId, tenantId, StringComparison.OrdinalIgnoreCase)
        );
        // An unknown tenant id returns without error, unlike Start, Stop and Update, which throw.
        if (connectorConfig == null)
        {
            return;
        }

        // Only the stored config is removed; this method makes no call to the host repository.
        config.ConnectorConfigs.Remove(connectorConfig);
        await dataRepository.SaveChangesAsync(cancellationToken);
    }

    public async Task UpdateConnectorAsync(
        ConnectorConfig newConnectorConfig,
        CancellationToken cancellationToken = default
    )
    {
        // Merges parts of newConnectorConfig into the stored config. Enabled is always copied.
        // Targets and CaltanorServerTarget are copied together only when they differ, and LogLevel
        // only when it differs. TenantId is used only for lookup, and the new Credentials are not
        // taken over.
        var currentConfig = await GetConnectorConfigAsync(
            newConnectorConfig.TenantId,
            cancellationToken
        );
        var host = hostRepository.GetHost(newConnectorConfig.TenantId);
        if (currentConfig == null)
        {
            throw new InvalidOperationException(
                $"Connector config for tenant {newConnectorConfig.TenantId} not found"
            );
        }

        var requiresRestart = false;

        // Enabled is only stored here; changing it neither starts nor stops a host.
        currentConfig.Enabled = newConnectorConfig.Enabled;

        // Check if targets or server target changed
        if (HaveTargetsChanged(currentConfig, newConnectorConfig))
        {
            requiresRestart = true;
            // Both values are replaced together, even when only one of them differs.
            currentConfig.Targets = newConnectorConfig.Targets;
            currentConfig.CaltanorServerTarget = newConnectorConfig.CaltanorServerTarget;
        }

        if (currentConfig.LogLevel != newConnectorConfig.LogLevel)
        {
            currentConfig.LogLevel = newConnectorConfig.LogLevel;
            // The log level is applied to a live host directly, so a change to the log level alone
            // needs no restart.
            host?.SetLogLevel(newConnectorConfig.LogLevel);
        }

        await dataRepository.SaveChangesAsync(cancellationToken);

        // If tenant id is running, stop it first, so it restarts with the new settings
        if (requiresRestart && hostRepository.GetHost(newConnectorConfig.TenantId) != null)
        {
            // The restart happens only after the save, and only when a host currently exists. A
            // stopped connector picks up the new targets the next time StartConnectorAsync passes
            // it the stored config.
            await hostRepository.StopAsync(newConnectorConfig.TenantId, cancellationToken);
            // Starts from the stored config, into which the changes above were merged.
            await hostRepository.StartAsync(currentConfig, cancellationToken);
        }
    }

    private static bool HaveTargetsChanged(ConnectorConfig currentConfig, ConnectorConfig newConfig)
    {
        if (currentConfig.Targets.Count != newConfig.Targets.Count)
        {
            return true;
        }

        foreach (var target in currentConfig.Targets)
        {
            // SingleOrDefault throws InvalidOperationException if the new list holds two targets
            // whose names match ignoring case.
            var newTarget = newConfig.Targets.SingleOrDefault(t =>
                string.Equals(t.Name, target.Name, StringComparison.OrdinalIgnoreCase)
            );
            if (newTarget == null)
            {
                return true;
            }

            if (!string.Equals(target.Url, newTarget.Url, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (target.Type != newTarget.Type)
            {
                return true;
            }
        }

        // Check CaltanorServerTarget using deep comparison
        return !currentConfig.CaltanorServerTarget.EqualsWithNullCheck(newConfig.CaltanorServerTarget);
    }

    public async Task<ConnectorConfig?> GetConnectorConfigAsync(
        string tenantId,
        CancellationToken cancellationToken = default
    )
    {
        // Callers change the returned instance in place and then call SaveChangesAsync. Null means
        // no match, and more than one match ignoring case throws from SingleOrDefault.
        var config = await dataRepository.GetDataAsync(cancellationToken);
        return config.ConnectorConfigs.SingleOrDefault(x =>
            string.Equals(x.TenantId, tenantId, StringComparison.OrdinalIgnoreCase)
        );
    }
}
