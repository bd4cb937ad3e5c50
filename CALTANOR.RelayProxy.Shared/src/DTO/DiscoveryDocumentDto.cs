/*
 * Gathers the endpoint URIs, the management API scope and base URL, and the relay server's version
 * and environment into one object. Every member must be set at construction.
 */
using System;

namespace CALTANOR.RelayProxy.Shared.DTO;

public class DiscoveryDocumentDto
{
	public required Uri AuthorizationEndpointV1 { get; set; }
	public required Uri WebSocketEndpointV1 { get; set; }
	public required Uri RelayBaseUri { get; set; }
	public required string ManagementApiAzureAdScope { get; set; }
	public required Uri ManagementApiBaseUrl { get; set; }
	public required Uri ConnectorConfigurationEndpointV1 { get; set; }
	public required string RelayServerVersion { get; set; }
	public required string RelayServerEnvironment { get; set; }
}
