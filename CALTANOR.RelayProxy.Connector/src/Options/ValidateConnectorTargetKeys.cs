/*
 * Fails validation when two targets share a name ignoring case, such as "Api" and "api". It runs
 * alongside the generated validator.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Options;

namespace CALTANOR.RelayProxy.Connector.Options;

public class ValidateConnectorTargetKeys : IValidateOptions<ConnectorOptions>
{
    public ValidateOptionsResult Validate(string? name, ConnectorOptions options)
    {
        var names = options.Targets.Select(t => t.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Duplicates collapse in the case-insensitive set, so its count drops below the number of
        // targets.
        if (names.Count != options.Targets.Count)
        {
            return ValidateOptionsResult.Fail("Duplicate target names are not allowed");
        }

        return ValidateOptionsResult.Success;
    }
}
