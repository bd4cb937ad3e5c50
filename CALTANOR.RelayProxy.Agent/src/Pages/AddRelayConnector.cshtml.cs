/*
 * Takes a one-time token posted from the add-connector form. If the model binds and validates and
 * the token is non-empty, it passes the token to the confirmation page as a route value; otherwise
 * it shows the form again.
 */
using CALTANOR.RelayProxy.Agent.Pages.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Threading.Tasks;

namespace CALTANOR.RelayProxy.Agent.Pages
{
	public class AddRelayConnectorModel : PageModel
	{
		[BindProperty]
		public OneTimeTokenModel OneTimeToken { get; set; } = new OneTimeTokenModel();

		public bool IsVisible { get; set; } = true;

		public Task<IActionResult> OnPostGetTokenInfoAsync()
		{
			if (!ModelState.IsValid || string.IsNullOrEmpty(OneTimeToken.RawToken))
			{
				IsVisible = true;
				return Task.FromResult<IActionResult>(Page());
			}

			var parameters = new
			{
				oneTimeToken = OneTimeToken.RawToken
			};

			// The anonymous object's property name becomes the route or query key `oneTimeToken`,
			// which the confirmation page must bind under that name.
			return Task.FromResult<IActionResult>(RedirectToPage("/ConfirmAddConnector", parameters));
		}
	}
}
