/*
 * Holds the raw one-time token text as entered, with no validation attributes.
 */
namespace CALTANOR.RelayProxy.Agent.Pages.Models;

public class OneTimeTokenModel
{
    public string RawToken { get; set; }
}
