/*
 * Describes a recurring health check by how often it runs and its job title.
 */
using System;

namespace CALTANOR.RelayProxy.Agent.Components.Health
{
    public interface IHealthCheck
    {
        TimeSpan Interval { get; }
        string JobTitle { get; }
    }
}
