/*
 * Checks credentials of a given type and returns a validity flag with a result string.
 */
namespace CALTANOR.RelayProxy.Agent.Interfaces
{
    public interface ICredentialsValidator<in TCredentials>
    {
        (bool IsValid, string Result) ValidateCredentials(TCredentials credentials);
    }
}
