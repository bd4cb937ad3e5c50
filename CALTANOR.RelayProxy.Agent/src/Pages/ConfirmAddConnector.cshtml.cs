/*
 * A Razor page model that confirms a one-time token before a connector is added. On GET it asks
 * the token client about the token, rejects invalid tokens and tenants that already have a
 * connector, and fills the bound model with the token ID, tenant ID and raw token so the form
 * posts them back. On POST it passes only the token to the connector controller and redirects to
 * the edit page. Exceptions from the token client or the controller are logged and become
 * redirects to the error page carrying the exception message.
 */
using CALTANOR.RelayProxy.Agent.Components.MultitenantConnector;
using CALTANOR.RelayProxy.Agent.Components.ServerCommunication;
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;
using CALTANOR.RelayProxy.Agent.Pages.Models;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using CALTANOR.RelayProxy.Agent.Interfaces;

namespace CALTANOR.RelayProxy.Agent.Pages
{
	/// <summary>
	/// Second step of adding a connector: checks the token with the server, then creates the
	/// connector when confirmed.
	/// </summary>
	public class ConfirmAddConnector : PageModel
	{
		private readonly ConnectorController _connectorController;
		private readonly IDataRepository<AgentData> _dataRepository;
		private readonly OneTimeTokenClient _ottClient;
		private readonly ILogger<ConfirmAddConnector> _logger;

		public ConfirmAddConnector(ConnectorController connectorController, IDataRepository<AgentData> agentDataStore, OneTimeTokenClient ottClient, ILogger<ConfirmAddConnector> logger)
		{
			_connectorController = connectorController;
			_dataRepository = agentDataStore;
			_ottClient = ottClient;
			_logger = logger;
			OneTimeToken = new OneTimeTokenConfirmationModel();
			IsVisible = true;
		}

		[BindProperty]
		public OneTimeTokenConfirmationModel OneTimeToken { get; set; }

		public bool IsVisible { get; set; }

		public async Task<IActionResult> OnGetAsync(string oneTimeToken)
		{
			Shared.DTO.Authentication.OneTimeToken.OttValidationInfoResponseDto result;

			try
			{
				// Any exception from the lookup, such as a failed call to the server, is caught
				// below and never reaches the caller.
				result = await _ottClient.GetOneTimeTokenInfo(new Shared.DTO.Authentication.OneTimeToken.OttAuthRequestDto
				{
					OneTimeToken = oneTimeToken,
				});
			}
			catch (Exception e)
			{
				_logger.LogError(e, "An error occured while validating the OneTimeToken");
				return RedirectToPage("/Error", new { title = "Error validating OneTimeToken", message = e.Message });
			}

			// For a token the server marks invalid, the page shows the server's own error message.
			if (!result.IsValid)
			{
				return RedirectToPage("/Error", new { title = "OneTimeToken Error", message = result.ErrorMessage });
			}

			var data = await _dataRepository.GetDataAsync();
			// Tenant IDs are compared case-insensitively, so a tenant that differs only in case
			// counts as a duplicate.
			if (data.ConnectorConfigs.Any(x => string.Equals(x.TenantId, result.TenantId, StringComparison.OrdinalIgnoreCase)))
			{
				return RedirectToPage("/Error", new { title = "Connector already exists", message = "A connector for this tenant already exists" });
			}

			OneTimeToken.TokenId = result.TokenId.ToString();
			OneTimeToken.TenantId = result.TenantId;
			// The raw token is kept in the bound model because the post handler needs it again to
			// add the connector.
			OneTimeToken.Token = oneTimeToken;
			IsVisible = true;
			return Page();
		}

		public async Task<IActionResult> OnPostAsync()
		{
			// The tenant ID is only checked as present here; the connector is added using the
			// token alone.
			if (!ModelState.IsValid || string.IsNullOrEmpty(OneTimeToken.Token) || string.IsNullOrEmpty(OneTimeToken.TenantId))
			{
				IsVisible = true;
				return Page();
			}

			try
			{
				// The redirect uses the tenant ID that the controller returns, not the one posted
				// in the form.
				var tenantId = await _connectorController.AddConnectorAsync(OneTimeToken.Token);
				return RedirectToPage("/EditRelayConnector", new { tenantId });
			}
			catch (Exception e)
			{
				_logger.LogError(e, "An error occured while adding the connector");
				return RedirectToPage("/Error", new { title = "Error adding connector", message = e.Message });
			}
		}
	}
}
