/*
 * Lets the user view, test, save, remove or import the CALTANOR Server target of one tenant's
 * connector. Most handlers look up the connector config by tenant ID through ConnectorController
 * and redirect to the error page when it is missing. Checking the connection only collects
 * telemetry and renders a status message with an alert class. Saving writes an updated copy of the
 * config and then clears and refreshes that tenant's health state. Importing parses an uploaded
 * Metatool config and fills the form without storing it, so a later save post persists the result.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

using CALTANOR.RelayProxy.Agent.Components.CaltanorServer;
using CALTANOR.RelayProxy.Agent.Components.Health;
using CALTANOR.RelayProxy.Agent.Components.MultitenantConnector;
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;

using CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry;
using CALTANOR.RelayProxy.Utils.Result;

namespace CALTANOR.RelayProxy.Agent.Pages
{
	public class ConfigureCaltanorServer : PageModel
	{
		private readonly ConnectorController _connectorController;
		private readonly ICaltanorServerClient _client;
		private readonly HealthCheckService _healthService;

		public ConfigureCaltanorServer(ConnectorController connectorController, ICaltanorServerClient client, HealthCheckService healthService)
		{
			_connectorController = connectorController;
			_client = client;
			_healthService = healthService;
			// Status styling starts as an info alert; only NOT_RESPONDING and UNHEALTHY switch it
			// to danger.
			CaltanorServerStatusClass = "alert alert-info";
			IsVisible = true;
		}

		[BindProperty]
		public CaltanorServerTarget CaltanorServerTarget { get; set; }

		[BindProperty]
		public string TenantId { get; set; }

		[BindProperty]
		public IFormFile? MetatoolServerConfig { get; set; }

		public string CaltanorServerStatus { get; set; }

		public string CaltanorServerStatusClass { get; private set; }

		public string CaltanorServerVersion { get; set; }

		public bool IsVisible { get; set; }

		public async Task<IActionResult> OnGetAsync(string tenantId)
		{
			// A missing tenant ID or an unknown connector redirects to the error page. Otherwise
			// the form is filled from the stored target, which can be null after a delete.
			if (string.IsNullOrEmpty(tenantId))
			{
				return RedirectToPage("/Error", new { title = "Tenant ID not provided", message = "No tenant ID was provided" });
			}

			var connectorConfig = await _connectorController.GetConnectorConfigAsync(tenantId);
			if (connectorConfig == null)
			{
				return ConnectorNotFound(tenantId);
			}

			CaltanorServerTarget = connectorConfig.CaltanorServerTarget;
			TenantId = tenantId;
			IsVisible = true;
			return Page();
		}

		public async Task<IActionResult> OnPostCheckConnectionAsync(string tenantId, CaltanorServerTarget caltanorServer, CancellationToken cancellationToken)
		{
			// On invalid input the page returns before any telemetry call, so the status and
			// version stay unset.
			if (!ModelState.IsValid)
			{
				return Page();
			}

			CaltanorServerTarget = caltanorServer;
			// new Uri throws on an invalid or relative address, and that exception is not caught
			// here.
			var telemetry = await _client.CollectServerTelemetry(new Uri(caltanorServer.WebConsoleUri), true, cancellationToken);
			switch (telemetry.ServerStatus)
			{
				case CaltanorServerStatusDto.NOT_RESPONDING:
					CaltanorServerStatusClass = "alert alert-danger";
					CaltanorServerStatus = "Unable to reach the CALTANOR Server";
					break;
				// STARTING, FULLY_STARTED and WEB_CONSOLE_NOT_SUPPORTED keep the default info
				// class and change only the message.
				case CaltanorServerStatusDto.STARTING:
					CaltanorServerStatus = "Server is reachable and starting";
					break;
				case CaltanorServerStatusDto.UNHEALTHY:
					CaltanorServerStatusClass = "alert alert-danger";
					CaltanorServerStatus = "Server is reachable but unhealthy";
					break;
				case CaltanorServerStatusDto.FULLY_STARTED:
					CaltanorServerStatus = "Server is reachable and healthy";
					break;
				case CaltanorServerStatusDto.WEB_CONSOLE_NOT_SUPPORTED:
					CaltanorServerStatus = "Server is reachable but does not support data collection by this agent";
					break;
				default:
					CaltanorServerStatus = "Unknown status";
					break;
			}

			// The server version is shown only when telemetry carries server info.
			if (telemetry.ServerInfo != null)
			{
				CaltanorServerVersion = telemetry.ServerInfo.ServerVersion;
			}

			return Page();
		}

		public async Task<IActionResult> OnPostSaveCaltanorServerAsync(string tenantId, CaltanorServerTarget caltanorServer)
		{
			if (!ModelState.IsValid)
			{
				return Page();
			}

			var currentConfig = await _connectorController.GetConnectorConfigAsync(tenantId);
			// Copy is called only when a config exists; a null config leaves newConfig null and
			// leads to the not-found redirect.
			var newConfig = currentConfig?.Copy();
			if (newConfig == null)
			{
				return ConnectorNotFound(tenantId);
			}

			newConfig.CaltanorServerTarget = caltanorServer;
			await _connectorController.UpdateConnectorAsync(newConfig);

			// Health state for this tenant is removed before the refresh, so the refresh has no
			// stored state for this connector.
			_healthService.RemoveStateForConnector(tenantId);
			await _healthService.RefreshHealthAsync(false);
			return RedirectToPage("Index");
		}

		public async Task<IActionResult> OnPostDeleteCaltanorServerAsync(string tenantId)
		{
			var currentConfig = await _connectorController.GetConnectorConfigAsync(tenantId);
			// When there is no connector or no target, nothing is changed but the handler still
			// returns to the edit page. Unlike saving, this mutates the fetched config directly
			// and does not touch health state.
			if (currentConfig?.CaltanorServerTarget == null)
			{
				return RedirectToPage("/EditRelayConnector", new { tenantId });
			}

			currentConfig.CaltanorServerTarget = null;
			await _connectorController.UpdateConnectorAsync(currentConfig);
			return RedirectToPage("/EditRelayConnector", new { tenantId });
		}

		public async Task<IActionResult> OnPostImportFromMetatoolConfigAsync(string tenantId)
		{
			// An absent or empty upload redirects to the error page before any connector lookup.
			if (MetatoolServerConfig == null || MetatoolServerConfig.Length == 0)
			{
				return RedirectToPage("/Error", new { title = "No File provided", message = "No Metatool Config file was provided" });
			}

			var connectorConfig = await _connectorController.GetConnectorConfigAsync(tenantId);
			if (connectorConfig == null)
			{
				return ConnectorNotFound(tenantId);
			}

			// The reader, and with it the upload stream, is disposed when the handler returns.
			using var stream = new StreamReader(MetatoolServerConfig.OpenReadStream());
			var parseResult = await MetatoolConfigParser.ParseAsync(stream);
			if (!parseResult.IsSuccess)
			{
				return RedirectToPage("/Error", new { title = parseResult.Error.Title, message = parseResult.Error.Description });
			}

			// The parsed target only fills the form for review; nothing is stored until a save
			// post.
			CaltanorServerTarget = parseResult.Value.ToCaltanorServerTarget();
			TenantId = tenantId;
			IsVisible = true;
			return Page();
		}

		private IActionResult ConnectorNotFound(string tenantId)
		{
			return RedirectToPage("/Error", new { title = "Connector not found", message = $"No connector for tenant {tenantId} found" });
		}
	}
}
