/*
 * Thrown when no agent credentials are stored; carries only a message.
 */
namespace CALTANOR.RelayProxy.Agent.Components.ServerCommunication;

public class AgentNotAuthenticatedException : Exception
{
    public AgentNotAuthenticatedException(string message) : base(message)
    {
    }
}
