/*
 * Buffers telemetry log messages from any thread under one lock; TakeLogs copies and empties the
 * list in a single locked step, so each message is returned once.
 */
using CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry;

namespace CALTANOR.RelayProxy.Agent.Components.Telemetry;

public class TelemetryLogStore
{
  private readonly object lockObject = new();
  private readonly List<TelemetryLogMessage> logs = new();

  public void Add(TelemetryLogMessage logMessage)
  {
    lock (lockObject)
    {
      logs.Add(logMessage);
    }
  }

  public TelemetryLogMessage[] TakeLogs()
  {
    lock (lockObject)
    {
      var logMessages = logs.ToArray();
      logs.Clear();
      return logMessages;
    }
  }
}
