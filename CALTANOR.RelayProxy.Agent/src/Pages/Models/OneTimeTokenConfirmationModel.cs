/*
 * Holds the token id, tenant id and token value of a one-time token, with no validation
 * attributes.
 */
namespace CALTANOR.RelayProxy.Agent.Pages.Models;

public class OneTimeTokenConfirmationModel
{
    public string TokenId { get; set; }
    public string TenantId { get; set; }

    public string Token { get; set; }
}
