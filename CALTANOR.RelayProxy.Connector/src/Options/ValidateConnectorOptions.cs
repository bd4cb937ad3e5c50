using Microsoft.Extensions.Options;

namespace CALTANOR.RelayProxy.Connector.Options;

[OptionsValidator]
public partial class ValidateConnectorOptions : IValidateOptions<ConnectorOptions>
{
}
