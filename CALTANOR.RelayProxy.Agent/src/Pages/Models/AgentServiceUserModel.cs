/*
 * Form values for the Windows service account. When UseCustomServiceUser is false, the credential
 * fields are ignored on post.
 */
namespace CALTANOR.RelayProxy.Agent.Pages.Models;

public class AgentServiceUserModel
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;

    public string? Domain { get; set; }

    public bool UseCustomServiceUser { get; set; }
}
