/*
 * Page model for viewing one tenant's connector configuration, changing its log level and removing
 * targets. Each post handler fetches the current config from ConnectorController, edits a copy and
 * passes that copy to UpdateConnectorAsync. It then redirects back to GET for the same tenant, so
 * the page reloads fresh data. A tenant without a connector leads to the shared error page.
 */
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;
using CALTANOR.RelayProxy.Agent.Components.MultitenantConnector;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Threading.Tasks;
using System;

namespace CALTANOR.RelayProxy.Agent.Pages;

public class EditRelayConnectorModel : PageModel
{
    private readonly ConnectorController _connectorController;

    public EditRelayConnectorModel(ConnectorController connectorController)
    {
        _connectorController = connectorController;
        IsVisible = true;
    }

    public bool IsVisible { get; set; }
    public ConnectorConfig CurrentConfig;

    public async Task<IActionResult> OnGetAsync(string tenantId)
    {
        // A null or empty tenantId renders the page with CurrentConfig left null rather than
        // reporting an error.
        if(!string.IsNullOrEmpty(tenantId))
        {
            CurrentConfig = await _connectorController.GetConnectorConfigAsync(tenantId);
            if (CurrentConfig == null)
            {
                return ConnectorNotFound(tenantId);
            }
        }

        IsVisible = true;
        return Page();
    }

    public async Task<IActionResult> OnPostUpdateConnectorConfigAsync(string tenantId, ConnectorLogLevel? logLevel)
    {
        if (!ModelState.IsValid)
        {
            return Page();
        }

        var config = await _connectorController.GetConnectorConfigAsync(tenantId);

        // Edits are made on a copy, and the copy is what gets handed to the controller.
        var newConfig = config?.Copy();
        if (newConfig == null)
        {
            return ConnectorNotFound(tenantId);
        }

        // With no log level posted, the level is kept, but the update is still sent.
        if (logLevel != null)
        {
            newConfig.LogLevel = logLevel.Value;
        }

        await _connectorController.UpdateConnectorAsync(newConfig);

        return RedirectToPage(new { tenantId = newConfig.TenantId });
    }


    public async Task<IActionResult> OnPostRemoveTargetAsync(string tenantId, string targetName)
    {
        if (!ModelState.IsValid)
        {
            return Page();
        }
        // An empty target name re-renders the page without loading CurrentConfig, so it stays null
        // on that path.
        if (string.IsNullOrEmpty(targetName))
        {
            return Page();
        }
        var config = await _connectorController.GetConnectorConfigAsync(tenantId);
        var newConfig = config?.Copy();
        if (newConfig == null)
        {
            return ConnectorNotFound(tenantId);
        }

        // The comparison is exact and case-sensitive, and only the first matching target is
        // removed.
        var target = newConfig.Targets.FirstOrDefault(t => t.Name == targetName);
        if (target == null)
        {
            // An unknown target name changes nothing and just reloads the page.
            return RedirectToPage(new { tenantId = newConfig.TenantId });
        }
        newConfig.Targets.Remove(target);

        await _connectorController.UpdateConnectorAsync(newConfig);

        return RedirectToPage(new { tenantId = newConfig.TenantId });

    }

    private IActionResult ConnectorNotFound(string tenantId)
    {

        return RedirectToPage("/Error", new
        {
            title = "Connector not found",
            message = "No connector for tenant " + tenantId + " found"
        });
    }
}
