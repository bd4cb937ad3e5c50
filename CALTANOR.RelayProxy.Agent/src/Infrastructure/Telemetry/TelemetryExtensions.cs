using Microsoft.Extensions.Hosting;
using Serilog;

namespace CALTANOR.Infrastructure.Telemetry;

public static class TelemetryExtensions
{
    public static TelemetryBuilder AddCaltanorTelemetry(this IHostApplicationBuilder builder) => new(builder);
}

/// <summary>
/// Sets up Serilog for the host and for Serilog's static <see cref="Log"/> from the "Serilog"
/// configuration section; without sinks configured there, it writes to the console.
/// </summary>
public sealed class TelemetryBuilder(IHostApplicationBuilder builder)
{
    public IHostApplicationBuilder Build()
    {
        var configuration = new LoggerConfiguration().ReadFrom.Configuration(builder.Configuration).Enrich.FromLogContext();
        if (!builder.Configuration.GetSection("Serilog:WriteTo").Exists())
            configuration.WriteTo.Console();

        Log.Logger = configuration.CreateLogger();
        builder.Services.AddSerilog(Log.Logger, dispose: true);
        return builder;
    }
}
