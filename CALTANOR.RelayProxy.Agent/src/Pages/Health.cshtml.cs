/*
 * Shows health check results held in the shared HealthContext, either for the agent and every
 * connector or for a single tenant. The refresh handler clears stored state for the chosen tenant
 * and reruns checks through HealthCheckService. It then reloads the view from the context, using
 * the same selection logic as GET.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;
using CALTANOR.RelayProxy.Agent.Components.Health;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using System.Threading;

namespace CALTANOR.RelayProxy.Agent.Pages;

public class Health : PageModel
{
    private readonly HealthContext _healthContext;
    private readonly HealthCheckService _healthCheckService;

    public Health(HealthContext context, HealthCheckService service)
    {
        _healthContext = context;
        _healthCheckService = service;
        // Empty defaults let the view render when nothing is loaded, for example when a tenant has
        // no results yet.
        AgentHealthChecks = [];
        ConnectorHealthChecks = new Dictionary<string, IReadOnlyList<HealthCheckResult>>();
        Title = "Health Status";
    }

    public IReadOnlyList<HealthCheckResult> AgentHealthChecks { get; set; }

    public IReadOnlyDictionary<string, IReadOnlyList<HealthCheckResult>> ConnectorHealthChecks { get; set; }

    public string? TenantId { get; set; }

    public string Title { get; set; }

    public void OnGet(string? tenantId)
    {
        LoadData(tenantId);
    }

    private void LoadData(string? tenantId)
    {
        // In the single-tenant view the agent results stay empty, and an unknown tenant leaves the
        // connector dictionary empty too.
        if (tenantId != null)
        {
            TenantId = tenantId;
            if (_healthContext.ConnectorHealthCheckResults.TryGetValue(tenantId, out var results))
            {
                ConnectorHealthChecks = new Dictionary<string, IReadOnlyList<HealthCheckResult>>
                {
                    { tenantId, results }
                };
            }
        }
        else
        {
            AgentHealthChecks = _healthContext.AgentHealthCheckResults;
            // These are the context's own collections, assigned directly without copying.
            ConnectorHealthChecks = _healthContext.ConnectorHealthCheckResults;
        }
    }

    public async Task<IActionResult> OnPostRefreshAsync(string? tenantId, CancellationToken cancellationToken)
    {
        var allConnectors = true;
        if (tenantId != null)
        {
            // For a given tenant, its state is removed first and the refresh runs with
            // allConnectors set to false; without a tenant it runs with true.
            _healthCheckService.RemoveStateForConnector(tenantId);
            allConnectors = false;
        }
            
        await _healthCheckService.RefreshHealthAsync(allConnectors, cancellationToken);

        LoadData(tenantId);
        return Page();
    }
}
