namespace CALTANOR.RelayProxy.Shared.Attributes;

/// <summary>
///     Attribute to enforce IP filter on the connector target.
/// </summary>
/// <param name="policyName">Name of the policy applied to the connector target.</param>
[AttributeUsage(AttributeTargets.Field)]
public class RequireIpFilterAttribute(string policyName) : Attribute
{
    /// <summary>
    ///     Name of the policy applied to the connector target.
    /// </summary>
    public string PolicyName { get; } = policyName ?? throw new ArgumentNullException(nameof(policyName));
}
