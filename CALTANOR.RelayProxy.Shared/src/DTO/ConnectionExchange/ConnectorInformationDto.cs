/*
 * Summarizes a connector process (version, host, OS, runtime and privilege) together with its
 * connections. ConnectionCount is a separate settable field and is not derived from the
 * Connections list here.
 */
using CALTANOR.RelayProxy.Shared.Models;
using System.Collections.Generic;

namespace CALTANOR.RelayProxy.Shared.DTO.ConnectionExchange;

public class ConnectorInformationDto
{
	public int ConnectionCount { get; set; } = 0;
	public required string ConnectorVersion { get; init; }
	public required string MachineName { get; init; }
	public required string OperatingSystem { get; init; }
	public required string DotNetVersion { get; init; }
	public required bool IsPrivilegedProcess { get; init; }

	public List<ConnectionInformationDto> Connections { get; init; } = [];
}
