using System.Reflection;

namespace CALTANOR.RelayProxy.Agent;

internal static class Constants
{
    /// <summary>
    /// The name of a HttpClient that doesnt send authorization and is used while the agent does not have a valid certificate
    /// </summary>
    public const string RELAY_UNAUTHORIZED_CLIENT_NAME = "UnauthorizedRelayClient";

    /// <summary>
    /// Taken from the assembly file version attribute, not the assembly version.
    /// </summary>
    public static readonly Version CurrentAgentVersion;

    static Constants()
    {
        // setup agent version
        var assembly = Assembly.GetAssembly(typeof(Constants));
        // A missing attribute throws here, making any first use of Constants fail with a type
        // initialization error.
        CurrentAgentVersion = new Version((assembly?.GetCustomAttribute<AssemblyFileVersionAttribute>())!.Version);
    }
}
