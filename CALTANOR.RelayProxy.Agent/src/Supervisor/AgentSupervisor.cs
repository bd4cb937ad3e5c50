/*
 * Starts the supervisor as a web host that serves SupervisorRpcServer over gRPC on a named pipe,
 * optionally running as a Windows service.
 */
using CALTANOR.Infrastructure.Telemetry;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace CALTANOR.RelayProxy.Agent.Supervisor;

public static class AgentSupervisor
{
    public static void Run(string[] args, string rootInstallationAppSettings, bool runAsWindowsService)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Both files are optional and reload on change. Keys in appsettings.Supervisor.json
        // override the shared file because it is added later.
        builder.Configuration.AddJsonFile(rootInstallationAppSettings, true, true)
            .AddJsonFile("appsettings.Supervisor.json", true, true);
        builder.AddCaltanorTelemetry().Build();
        // The pipe security is set up before Kestrel listens on the pipe. It stays at the
        // transport defaults if the agent service or its account cannot be found.
        builder.ConfigureNamedPipes();
        builder.WebHost.ConfigureKestrel((_, options) =>
        {
            options.ListenNamedPipe(builder.Configuration.GetPipeName(),
                o => { o.Protocols = HttpProtocols.Http2; });
        });

        if (runAsWindowsService)
            builder.Services.AddWindowsService();

        builder.Services.AddSupervisorServices();
        var app = builder.Build();
        app.MapGrpcService<SupervisorRpcServer>();
        app.Run();
    }
}
