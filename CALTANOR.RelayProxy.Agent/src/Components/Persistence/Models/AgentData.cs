using System.Text.Json.Serialization;
using CALTANOR.RelayProxy.Connector.Models;
using CALTANOR.RelayProxy.Shared.Compat;

namespace CALTANOR.RelayProxy.Agent.Components.Persistence.Models;

/// <summary>
/// Data stored in data.json
/// </summary>
public class AgentData
{
    /// <summary>
    /// Authentication data for the agent made it part of relay network
    /// </summary>
    public TokenCredentials? AgentCredentials { get; set; }

    /// <summary>
    /// List of all local connectors next to settings and credentials for the respective agent it is being served on
    /// </summary>
    public List<ConnectorConfig> ConnectorConfigs { get; set; } = [];
    
    /// <summary>
    /// Id that is always different on each save to storage, to ensure things are properly persisted
    /// </summary>
    public Guid RevisionId { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Defaults apply when the JSON has no AgentSettings entry.
    /// </summary>
    public AgentSettings AgentSettings { get; set; } = new();
}

public record AgentSettings
{
    /// <summary>
    /// Settings regarding the web interface that the agent is serving
    /// </summary>
    public WebInterface WebInterface { get; set; } = new();
    
    /// <summary>
    /// Settings regarding auto updates
    /// </summary>
    public AgentUpdateSettings AgentUpdate { get; set; } = new();

    public OutboundProxy? OutboundProxy { get; set; }
}

/// <summary>
/// Defaults give a window from 01:00 to 05:30 agent local time.
/// </summary>
public record AgentUpdateSettings
{
    /// <summary>
    /// Time (in timezone of the agent) that the updater starts applying updates
    /// </summary>
    [JsonConverter(typeof(TimeOnlyConverter))]
    public TimeOnly UpdateWindowsStart { get; set; } = TimeOnly.Parse("01:00");
    
    /// <summary>
    /// Time (in timezone of the agent) that the updater stops applying updates. If this timespan occurs before <see cref="UpdateWindowsStart"/>, the updater will apply updates outside the time window.
    /// </summary>
    [JsonConverter(typeof(TimeOnlyConverter))]
    public TimeOnly UpdateWindowStop { get; set; } = TimeOnly.Parse("05:30");
}
