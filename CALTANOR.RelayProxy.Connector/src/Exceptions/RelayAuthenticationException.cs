/*
 * Exception type for relay authentication failures, optionally wrapping the underlying cause.
 */
namespace CALTANOR.RelayProxy.Connector.Exceptions;

public class RelayAuthenticationException : Exception
{
    public RelayAuthenticationException(string message) : base(message) { }
    public RelayAuthenticationException(string message, Exception inner) : base(message, inner) { }
}
