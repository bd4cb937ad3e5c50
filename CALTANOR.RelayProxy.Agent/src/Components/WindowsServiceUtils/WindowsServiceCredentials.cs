/*
 * Value-equality record: Username and Password must be set at creation, while Domain may stay
 * null.
 */
namespace CALTANOR.RelayProxy.Agent.Components.WindowsServiceUtils;

public record WindowsServiceCredentials
{
    public required string Username { get; set; }
    public required string Password { get; set; }
    public string? Domain { get; set; }
}
