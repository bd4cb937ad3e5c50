using System;
using Microsoft.Extensions.Logging;

namespace CALTANOR.RelayProxy.Shared.Extensions;

public static class TelemetryExtensions
{
	/// <summary>
	/// Puts tenant_id on every log entry written while the returned scope is undisposed.
	/// </summary>
	public static IDisposable UsingTenantScopeUntypedLogger(this ILogger logger, string tenant)
	{
		if (logger == null)
			throw new ArgumentNullException("logger");
		if (tenant == null)
			throw new ArgumentNullException("tenant");
		var dictionary = new System.Collections.Generic.Dictionary<string, object>
		{
			{ "tenant_id", tenant },
		};
		return logger.BeginScope(dictionary);
	}
}
