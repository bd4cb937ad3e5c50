/*
 * Razor page that adds one named target to an existing tenant's connector configuration. GET loads
 * the current config for display, or redirects to the error page when a non-empty tenant id has no
 * config. POST checks the form, reads the config again, rejects a name that is already present,
 * appends the new target to the result of Copy(), saves it through ConnectorController and then
 * redirects to the edit page for the same tenant.
 */
using System.Threading.Tasks;
using CALTANOR.RelayProxy.Agent.Components.MultitenantConnector;
using CALTANOR.RelayProxy.Agent.Pages.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace CALTANOR.RelayProxy.Agent.Pages;

public class AddConnectorTarget : PageModel
{
    private ConnectorController connectorController;

    public AddConnectorTarget(ConnectorController connectorController)
    {
        this.connectorController = connectorController;
        TargetModel = new ConnectorTargetModel();
        IsVisible = true;
    }

    public Components.Persistence.Models.ConnectorConfig CurrentConfig { get; private set; }

    public ConnectorTargetModel TargetModel { get; set; }
    public bool IsVisible { get; set; }

    public async Task<IActionResult> OnGetAsync(string tenantId,
        System.Threading.CancellationToken cancellationToken)
    {
        // An empty or null tenantId skips the lookup, so the page renders with CurrentConfig left
        // null instead of redirecting to the error page.
        if (!string.IsNullOrEmpty(tenantId))
        {
            CurrentConfig = await connectorController.GetConnectorConfigAsync(tenantId, cancellationToken);

            if (CurrentConfig == null)
            {
                return ConnectorNotFound(tenantId);
            }
        }

        IsVisible = true;

        return Page();
    }

    public async Task<IActionResult> OnPostAsync(ConnectorTargetModel targetModel,
        string tenantId, System.Threading.CancellationToken cancellationToken)
    {
        // An invalid form re-renders the page with the posted values and the freshly loaded
        // config, and nothing is saved.
        if (!ModelState.IsValid)
        {
            // return to original page and repopulate it with page data and errors
            TargetModel = targetModel;
            CurrentConfig = await connectorController.GetConnectorConfigAsync(tenantId, cancellationToken);
            return Page();
        }

        // The config is loaded again on post instead of relying on GET state, because a page model
        // instance only lives for one request.
        var currentConfig = await connectorController.GetConnectorConfigAsync(tenantId, cancellationToken);

        var newConfig = currentConfig?.Copy();

        if (newConfig == null)
        {
            return ConnectorNotFound(tenantId);
        }

        var exists = false;
        // Names are compared ignoring case, so adding "Web" when "WEB" exists counts as a
        // duplicate and redirects to the error page without saving.
        foreach (var cfg in newConfig.Targets)
        {
            if (string.Equals(targetModel.Name, cfg.Name, System.StringComparison.OrdinalIgnoreCase))
            {
                exists = true;
                break;
            }
        }

        if (exists)
        {
            return RedirectToPage("/Error", new { title = "Duplicate Target", message = "Target " + targetModel.Name + " already exists" });
        }

        var target = new Components.Persistence.Models.ConnectorTarget()
        {
            Name = targetModel.Name,
            Url = targetModel.Url, 
            Type = targetModel.Type
        };

        newConfig.Targets.Add(target);

        await connectorController.UpdateConnectorAsync(newConfig, cancellationToken);

        // The anonymous object supplies the route value TenantId, so the edit page opens for the
        // same tenant.
        return RedirectToPage("EditRelayConnector", new
        {
            newConfig.TenantId
        });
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
