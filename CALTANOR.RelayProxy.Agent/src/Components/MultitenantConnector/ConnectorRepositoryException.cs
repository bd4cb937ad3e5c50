/*
 * Exception that carries only a message and adds nothing to the base Exception.
 */
using System;

namespace CALTANOR.RelayProxy.Agent.Components.MultitenantConnector
{
    public class ConnectorRepositoryException : Exception
    {
        public ConnectorRepositoryException(string message) : base(message)
        {
        }
    }
}
