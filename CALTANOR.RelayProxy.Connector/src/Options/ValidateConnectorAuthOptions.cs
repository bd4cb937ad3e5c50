using Microsoft.Extensions.Options;

namespace CALTANOR.RelayProxy.Connector.Options;

[OptionsValidator]
public partial class ValidateConnectorAuthOptions : IValidateOptions<ConnectorAuthOptions>
{
}
