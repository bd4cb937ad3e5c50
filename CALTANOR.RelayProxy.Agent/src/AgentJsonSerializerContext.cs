namespace CALTANOR.RelayProxy.Agent
{
	[global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase)]
	[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.IEnumerable<global::CALTANOR.RelayProxy.Agent.Components.Persistence.Models.ConnectorConfig>))]
	[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CALTANOR.RelayProxy.Agent.Components.Persistence.Models.AgentData))]
	[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CALTANOR.RelayProxy.Agent.Components.Persistence.Models.ConnectorConfig))]
	[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CALTANOR.RelayProxy.Agent.Components.CaltanorServer.CaltanorServerInfoResponseDto))]
	public partial class AgentJsonSerializerContext : global::System.Text.Json.Serialization.JsonSerializerContext
	{
	}
}
