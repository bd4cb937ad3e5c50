using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace CALTANOR.RelayProxy.Shared.Models;

/// <summary>
/// Connector identity as sent in the socket handshake headers; the header names here must match on
/// both the connector and the relay side.
/// </summary>
public class ConnectorInformation
{
	public const string CONNECTOR_VERSION_HEADER = "X-Connector-Version";
	public const string MACHINE_NAME_HEADER = "X-Machine-Name";
	public const string OPERATING_SYSTEM_HEADER = "X-Operating-System";
	public const string DOT_NET_VERSION_HEADER = "X-DotNet-Version";
	public const string IS_PRIVILEGED_PROCESS_HEADER = "X-Is-Prive";
	public const string LISTENING_TARGETS = "X-Listening-Targets";
	public const string AGENT_ID_HEADER = "X-Agent-Id";

	public required string ConnectorVersion { get; init; }
	public required string MachineName { get; init; }
	public required string OperatingSystem { get; init; }
	public required string DotNetVersion { get; init; }
	public required bool IsPrivilegedProcess { get; init; }
	public required IReadOnlyDictionary<string, ListeningTargetInfo> ListeningTargets { get; init; }
	public string? AgentId { get; init; }

	/// <summary>
	/// Combines only the version, machine, operating system, .NET version and privilege flag, so
	/// listening targets and agent id do not change the hash.
	/// </summary>
	public long GetUniqueConnectorHash()
	{
		// string.Join uses ConnectorVersion as the separator between the other four values, so the
		// version still affects the result.
		var concatenatedString = string.Join(ConnectorVersion, MachineName, OperatingSystem, DotNetVersion, IsPrivilegedProcess);

		// do not use `string.GetHashCode()` because it is not guaranteed to be consistent across processes
		// instead, use a stable hash function such as SHA256 and return the first 8 bytes as a long
		return BitConverter.ToInt64(SHA256.HashData(Encoding.UTF8.GetBytes(concatenatedString)));
	}
}
