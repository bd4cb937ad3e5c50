/*
 * Binds the "Agent" configuration section to typed settings and checks them with validation
 * attributes. It also derives the Windows service names of the agent and its supervisor from the
 * configured environment. Both public extension overloads read the environment, one from the live
 * options monitor and one from raw configuration. They then pass it to a single private builder,
 * so every caller gets the same names. Data and log folders default to subfolders of the
 * application base directory.
 */
using CALTANOR.RelayProxy.Shared.Attributes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using CALTANOR.RelayProxy.Shared.Extensions;
using CALTANOR.RelayProxy.Agent.Components.WindowsServiceUtils;

namespace CALTANOR.RelayProxy.Agent.Options;

public class AgentOptions
{
    /// <summary>
    /// The IConfiguration overload below also uses this constant to build the "Agent:Environment"
    /// key, so renaming it changes both binding and that lookup.
    /// </summary>
    public const string SECTION_NAME = "Agent";

    [Required]
    public required string RelayBaseUrl { get; set; }
    
    [Required]
    [ValidateObjectMembers]
    public required WebInterfaceShortcutOptions WebInterfaceShortcut { get; set; }
    
    public static readonly string DefaultDataDirectory =
        Path.Combine(AppContext.BaseDirectory, "Data");

    public string ConnectorDataPath { get; set; } = DefaultDataDirectory;

    public string ConnectorLogsPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Logs");

    /// <summary>
    /// Values outside 30 seconds to 5 minutes fail validation; the 1-minute default lies inside the
    /// range.
    /// </summary>
    [TimeSpanRange("00:00:30", "00:05:00")]
    public TimeSpan TelemetrySendInterval { get; set; } = TimeSpan.FromMinutes(1);

    [TimeSpanRange("00:01:00", "03:00:00")]
    public TimeSpan AgentUpdateCheckInterval { get; set; } = TimeSpan.FromMinutes(30);

    [TimeSpanRange("00:01:00", "00:10:00")]
    public TimeSpan CaltanorServerTelemetryCacheDuration { get; set; } = TimeSpan.FromMinutes(2);


    /// <summary>
    /// This value feeds the service names. The options-monitor overload falls back to "Prod" when
    /// the key is unset, while the IConfiguration overload reads the raw key without this default
    /// and throws instead.
    /// </summary>
    public string Environment { get; set; } = "Prod";
}

public static class AgentOptionsExtensions
{
    public static AgentWindowsServices GetAgentWindowsServices(this IOptionsMonitor<AgentOptions> optionsMonitor)
    {
        // CurrentValue reflects the configuration as last reloaded, so a changed environment
        // yields new names on the next call.
        var environment = optionsMonitor.CurrentValue.Environment;
        return GetAgentWindowsServices(environment);
    }

    public static AgentWindowsServices GetAgentWindowsServices(this IConfiguration configuration)
    {

        // No default applies here, so a missing Environment key raises KeyNotFoundException rather
        // than producing "Prod".
        var agentEnvironment = configuration.GetSection($"{AgentOptions.SECTION_NAME}:Environment").Get<string>() ?? throw new KeyNotFoundException("Environment is not configured");
        return GetAgentWindowsServices(agentEnvironment);
    }


    /// <summary>
    /// Environment "Prod" gives service names "CALTANOR.RelayProxy.Agent.Prod" and
    /// "CALTANOR.RelayProxy.AgentSupervisor.Prod". Any change must match the names the services
    /// were installed under.
    /// </summary>
    private static AgentWindowsServices GetAgentWindowsServices(string environmentName)
    {
        return new AgentWindowsServices
        {
            MainServiceInfo = new WindowsServiceInfoDto
            {
                Name = $"CALTANOR.RelayProxy.Agent.{environmentName}",
                DisplayName = $"CALTANOR RelayProxy Agent ({environmentName})"
            },
            SupervisorServiceInfo = new WindowsServiceInfoDto
            {
                Name = $"CALTANOR.RelayProxy.AgentSupervisor.{environmentName}",
                DisplayName = $"CALTANOR RelayProxy Agent Supervisor ({environmentName})"
            }
        };
    }
}
