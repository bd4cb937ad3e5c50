/*
 * Carries a connector's host and runtime description from client to server in WebSocket handshake
 * headers. The client side reads the assembly file version, machine name, OS, .NET version and
 * privilege flag, serializes the listening targets to JSON and then Base64, and sets one header
 * per value. The server side reads the same header names back from the request into a
 * ConnectorInformation. Both ends depend on the shared header constants and on the same JSON
 * serializer context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using CALTANOR.RelayProxy.Shared.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace CALTANOR.RelayProxy.Shared.Extensions;

public static class ConnectorInformationExtensions
{
	public static void AddConnectorInformationHeaders(this ClientWebSocketOptions options, Dictionary<string, ListeningTargetInfo> listeningTargets, Guid? agentId = null)
	{
		// Falls back to "0.0.0" when the assembly holding ConnectorInformation has no file version
		// attribute.
		var version = Assembly.GetAssembly(typeof(ConnectorInformation))?.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? "0.0.0";
		var machineName = Environment.MachineName;
		var os = Environment.OSVersion;
		var dotnetVersion = Environment.Version;
		var isPrivileged = Environment.IsPrivilegedProcess;
		// Serializing through the source-generated SharedJsonSerializerContext keeps the JSON
		// shape identical to what GetConnectorInformationFromContext deserializes.
		var encoded = JsonSerializer.Serialize(listeningTargets, SharedJsonSerializerContext.Default.IReadOnlyDictionaryStringListeningTargetInfo);

		options.SetRequestHeader(ConnectorInformation.CONNECTOR_VERSION_HEADER, version);
		options.SetRequestHeader(ConnectorInformation.MACHINE_NAME_HEADER, machineName);
		options.SetRequestHeader(ConnectorInformation.OPERATING_SYSTEM_HEADER, os.ToString());
		options.SetRequestHeader(ConnectorInformation.DOT_NET_VERSION_HEADER, dotnetVersion.ToString());
		options.SetRequestHeader(ConnectorInformation.IS_PRIVILEGED_PROCESS_HEADER, isPrivileged.ToString());
		// The JSON is UTF-8 encoded and sent as Base64 so it forms a plain header value, and the
		// reader reverses both steps in the opposite order.
		options.SetRequestHeader(ConnectorInformation.LISTENING_TARGETS, Convert.ToBase64String(Encoding.UTF8.GetBytes(encoded)));
		
		// The agent header is sent only when an id is given, and the reader treats its absence as
		// a null AgentId.
		if (agentId.HasValue)
			options.SetRequestHeader(ConnectorInformation.AGENT_ID_HEADER, agentId.Value.ToString());
	}

	/// <summary>
	/// Throws InvalidOperationException when any required header is missing or blank, when the
	/// targets JSON deserializes to null, or when the agent header is not a GUID. Malformed Base64
	/// throws FormatException from Convert.
	/// </summary>
	public static ConnectorInformation GetConnectorInformationFromContext(this HttpContext context)
	{
		var targetsBase64 = context.Request.Headers.GetRequiredHeaderValue<string>(ConnectorInformation.LISTENING_TARGETS);
		var targetString = Encoding.UTF8.GetString(Convert.FromBase64String(targetsBase64));

		// The targets are copied into a dictionary with ordinal case-insensitive keys, so a lookup
		// of "Web" finds a target sent as "web". Two keys that differ only by case make the copy
		// throw ArgumentException.
		return new()
		{
			ConnectorVersion = context.Request.Headers.GetRequiredHeaderValue<string>(ConnectorInformation.CONNECTOR_VERSION_HEADER),
			MachineName = context.Request.Headers.GetRequiredHeaderValue<string>(ConnectorInformation.MACHINE_NAME_HEADER),
			OperatingSystem = context.Request.Headers.GetRequiredHeaderValue<string>(ConnectorInformation.OPERATING_SYSTEM_HEADER),
			DotNetVersion = context.Request.Headers.GetRequiredHeaderValue<string>(ConnectorInformation.DOT_NET_VERSION_HEADER),
			IsPrivilegedProcess = context.Request.Headers.GetRequiredHeaderValue<bool>(ConnectorInformation.IS_PRIVILEGED_PROCESS_HEADER),
			ListeningTargets = new Dictionary<string, ListeningTargetInfo>(JsonSerializer.Deserialize(targetString, SharedJsonSerializerContext.Default.IReadOnlyDictionaryStringListeningTargetInfo) ?? throw new InvalidOperationException(), StringComparer.OrdinalIgnoreCase),
			AgentId = context.Request.Headers.GetAgentIdFromHeaders()
		};
	}

	/// <summary>
	/// Uses only the first header value and converts it with Convert.ChangeType. For bool, the text
	/// must parse as true or false ignoring case, which matches the "True" or "False" that
	/// bool.ToString writes on the sender.
	/// </summary>
	static T GetRequiredHeaderValue<T>(this IHeaderDictionary headers, string headerName)
	{
		if (!headers.TryGetValue(headerName, out var headerValues))
		{
			throw new InvalidOperationException($"Header {headerName} is required");
		}

		var value = headerValues.FirstOrDefault();
		if (string.IsNullOrWhiteSpace(value))
		{
			throw new InvalidOperationException($"Header {headerName} is required");
		}

		return (T)Convert.ChangeType(value, typeof(T));
	}

	/// <summary>
	/// This header is optional: absent or blank yields null, and a present value must parse as a
	/// GUID or the call throws. The original header text is returned, not the parsed Guid.
	/// </summary>
	static string? GetAgentIdFromHeaders(this IHeaderDictionary headers)
	{
		if (!headers.TryGetValue(ConnectorInformation.AGENT_ID_HEADER, out var headerValues))
		{
			return null;
		}

		var value = headerValues.FirstOrDefault();
		if (string.IsNullOrWhiteSpace(value))
		{
			return null;
		}
		if (!Guid.TryParse(value, out _))
			throw new InvalidOperationException($"Header {ConnectorInformation.AGENT_ID_HEADER} is not a valid GUID");

		return value;
	}
}
