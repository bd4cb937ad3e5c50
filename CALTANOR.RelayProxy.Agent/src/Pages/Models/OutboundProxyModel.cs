/*
 * Form values for the outbound proxy. The password is shown as a placeholder and restored from
 * storage on save when unchanged.
 */
namespace CALTANOR.RelayProxy.Agent.Pages.Models;

public class OutboundProxyModel
{
    public bool UseOutboundProxy { get; set; }

    public Uri ProxyUrl { get; set; } = null;

    public string Username { get; set; }

    public string Password { get; set; }

    public bool UseDefaultCredentials { get; set; }
}
