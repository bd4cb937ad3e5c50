/*
 * Asks the supervisor service over gRPC whether it is healthy and maps its answer to a status. A
 * call that fails with an RpcException becomes a failed result with a fixed message. Both a
 * supervisor that reports an error and one that cannot be reached end as Degraded, with the error
 * text as the message.
 */
using CALTANOR.RelayProxy.ConnectionExchange.Proto;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry;

using Grpc.Core;

using Microsoft.Extensions.Options;

using Google.Protobuf.WellKnownTypes;

namespace CALTANOR.RelayProxy.Agent.Components.Health.Checks.Agent;

public class SupervisorHealthCheck(
    SupervisorIpcService.SupervisorIpcServiceClient supervisorClient)
    : IAgentHealthCheck
{
    public TimeSpan Interval { get; } = TimeSpan.FromSeconds(30);

    public string JobTitle => "Supervisor Service Health";

    public async Task<(HealthCheckStatusDto HealthCheckStatus, string Message)> CheckHealthAsync(
        bool forceRefresh,
        CancellationToken cancellationToken = default)
    {
        SupervisorOperationResult result;
        try
        {
            // The deadline is 400 ms from now. When it passes, gRPC ends the call with an
            // RpcException, so a slow supervisor is handled like an unreachable one.
            result = await supervisorClient.CheckHealthAsync(new Empty(), null, deadline: DateTime.UtcNow.AddMilliseconds(400), CancellationToken.None);
        }
        catch (RpcException)
        {
            result = new SupervisorOperationResult
            {
                Success = false,
                Error = "Unable to communicate with supervisor. Check the logs and if the service is running.",
            };
        }
        
        if (result.Success)
        {
            return (HealthCheckStatusDto.HEALTHY, "Supervisor is running and reachable.");
        }

        return (HealthCheckStatusDto.DEGRADED, result.Error);
    }
}
