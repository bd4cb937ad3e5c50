using Microsoft.Extensions.Options;

namespace CALTANOR.RelayProxy.Agent.Options;

[OptionsValidator]
public partial class AgentOptionsValidator : IValidateOptions<AgentOptions>
{
}
