/*
 * Asynchronously resolves the relay's base URI, with optional cancellation.
 */
namespace CALTANOR.RelayProxy.Connector.Interfaces;

public interface IRelayBaseUriResolver
{
    Task<Uri> GetRelayBaseUriAsync(CancellationToken cancellationToken = default);
}
