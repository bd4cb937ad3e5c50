/*
 * Exception for failed or unparseable responses from the relay's HTTP API.
 */
namespace CALTANOR.RelayProxy.Connector.Exceptions;

public class RelayApiException : Exception
{
    public RelayApiException(string message) : base(message) { }
    public RelayApiException(string message, Exception inner) : base(message, inner) { }
}
