/*
 * Holds a service's name and display name; the parameterless constructor waives the
 * required-member check.
 */
using System.Diagnostics.CodeAnalysis;

namespace CALTANOR.RelayProxy.Agent.Components.WindowsServiceUtils;

public class WindowsServiceInfoDto
{
    [SetsRequiredMembers]
    public WindowsServiceInfoDto(){}

    public required string Name { get; init; }
    
    public required string DisplayName { get; init; }
}
