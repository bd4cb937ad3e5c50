/*
 * Exception type that carries only a message, with no inner exception.
 */
namespace CALTANOR.RelayProxy.Agent.Components.WindowsServiceUtils;

public class WindowsServiceException(string message) : Exception(message);
