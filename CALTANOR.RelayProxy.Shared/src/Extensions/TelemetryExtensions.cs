/*
 * Opens a logging scope that tags entries with the tenant under the key tenant_id until the
 * returned handle is disposed.
 */
using System;
using Microsoft.Extensions.Logging;

namespace CALTANOR.RelayProxy.Shared.Extensions;

public static class TelemetryExtensions
{
	/// <summary>
	/// A null logger or tenant throws ArgumentNullException, while an empty tenant string is
	/// accepted.
	/// </summary>
	public static IDisposable UsingTenantScopeUntypedLogger(this ILogger logger, string tenant)
	{
		if (logger == null)
			throw new ArgumentNullException(nameof(logger));
		if (tenant == null)
			throw new ArgumentNullException(nameof(tenant));
		return logger.BeginScope(new Dictionary<string, object>
		{
			{ "tenant_id", tenant },
		});
	}
}
