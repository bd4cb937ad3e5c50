/*
 * Creates the library's shared Meter and ActivitySource once, both named by the same constant and
 * tagged with the assembly version. JobStatusRepository registers its gauge on this Meter.
 */
using System.Diagnostics.Metrics;
using System.Diagnostics;
namespace CALTANOR.RelayProxy.Utils;

public static class UtilsInstrumentation {
    public const string METRICS = "CALTANOR.RelayProxy.Utils";
    public const string TRACING = "CALTANOR.RelayProxy.Utils";

    internal static readonly Meter Meter;
    internal static readonly ActivitySource ActivitySource;

    static UtilsInstrumentation() {
        var assemblyVersion = typeof(UtilsInstrumentation).Assembly.GetName().Version?.ToString();
        // Throwing here makes the static constructor fail, so every later use of this type raises
        // TypeInitializationException.
        if (assemblyVersion == null) {
            throw new InvalidOperationException("Unable to determine assembly version.");
        }
        Meter = new(METRICS, assemblyVersion);
        ActivitySource = new(TRACING, assemblyVersion);
    }
}
