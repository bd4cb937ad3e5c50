/*
 * Landing page that lists all connectors with their latest health results. It also handles
 * starting, stopping and deleting a connector. Start/stop decides by the status string posted from
 * the page: "RUNNING" stops the connector, and any other value tries to start it. Before a start
 * it checks that the connector exists and has a target, then pauses and refreshes health for all
 * connectors. Successful handlers re-render through ReloadConnectorListAsync instead of
 * redirecting.
 */
using CALTANOR.RelayProxy.Agent.Components.MultitenantConnector;

using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc;
using CALTANOR.RelayProxy.Agent.Components.Health;
using System.Collections.Generic;

namespace CALTANOR.RelayProxy.Agent.Pages
{
    public class IndexModel : PageModel
    {
        private readonly ConnectorController _connectorController;
        private readonly ILogger<IndexModel> _logger;
        private readonly HealthContext _healthContext;
        private readonly HealthCheckService _healthCheckService;

        public IndexModel(ConnectorController connectorController, ILogger<IndexModel> logger, HealthContext healthContext, HealthCheckService healthService)
        {
            _connectorController = connectorController;
            _logger=logger;
            _healthContext = healthContext;
            _healthCheckService = healthService;
        }

        public IEnumerable<ConnectorContext> Connectors { get; set; }

        public IReadOnlyDictionary<string, IReadOnlyList<HealthCheckResult>> ConnectorHealthChecks { get; set; }

        public async Task OnGetAsync()
        {
            await ReloadConnectorListAsync();
        }

        public async Task<IActionResult> OnPostStartStopConnectorAsync(string tenantId, string status)
        {
            // The tenant's health state is cleared before either action, so results from its
            // previous state are not shown.
            _healthCheckService.RemoveStateForConnector(tenantId);
            // The comparison is exact and case-sensitive, so a value such as "Running" takes the
            // start path.
            if (status == "RUNNING")
            {
                await _connectorController.StopConnectorAsync(tenantId);
                return await ReloadConnectorListAsync();
            }

            var config = await _connectorController.GetConnectorConfigAsync(tenantId);
            if (config == null)
            {
                return RedirectToPage("/Error", new
                {
                    title = "Connector not found",
                    message = "No connector for tenant " + tenantId + " found"
                });
            }
            // A connector starts only with at least one regular target or a CaltanorServerTarget.
            if (config.Targets.Count == 0 && config.CaltanorServerTarget == null)
            {
                return RedirectToPage("/Error", new
                {
                    title = "Unable to start connector",
                    message = "Connector needs at least one target to start. Add a target in the connector settings and try again."
                });

            }
            
            await _connectorController.StartConnectorAsync(tenantId);

            // Health is refreshed only after a fixed one-second pause following the start call.
            await Task.Delay(1000);

            // This refreshes every connector, not just the one started.
            await _healthCheckService.RefreshHealthAsync(true);

            return await ReloadConnectorListAsync();
        }

        public async Task<IActionResult> OnPostDeleteAsync(string tenantId)
        {
            try
            {
                // Any exception from the delete is logged with the tenant id, and its message is
                // shown on the Error page.
                await _connectorController.DeleteConnectorAsync(tenantId);
                return await ReloadConnectorListAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while deleting connector for tenant {TenantId}", tenantId);
                return RedirectToPage("/Error", new
                {
                    title = "Error deleting connector",
                    message = ex.Message
                });


            }
        }

        /// <summary>
        /// Reads the current health results and connector list, then returns Page() so handlers can
        /// return the result directly.
        /// </summary>
        private async Task<IActionResult> ReloadConnectorListAsync()
        {
            ConnectorHealthChecks = _healthContext.ConnectorHealthCheckResults;
            Connectors = await _connectorController.GetAllConnectorsAsync();
            return Page();
        }
    }
}
