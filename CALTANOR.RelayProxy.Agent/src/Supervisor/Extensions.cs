/*
 * Wires both ends of the gRPC link between the agent and the supervisor over a local named pipe.
 * The supervisor side registers its services and sets an ACL on the pipe. That ACL lets the agent
 * service's account read and write and gives the supervisor's own account full control. The agent
 * side registers a gRPC client whose connections are opened on the same pipe instead of a TCP
 * socket. Both ends derive the pipe name from Agent:Environment, so they only meet when that value
 * matches.
 */
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using CALTANOR.Infrastructure.Telemetry;
using CALTANOR.RelayProxy.Agent.Components.WindowsServiceUtils;
using CALTANOR.RelayProxy.Agent.Interfaces;
using CALTANOR.RelayProxy.Agent.Options;
using CALTANOR.RelayProxy.ConnectionExchange.Proto;
using static CALTANOR.RelayProxy.ConnectionExchange.Proto.SupervisorIpcService;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Serilog;

namespace CALTANOR.RelayProxy.Agent.Supervisor;

public static class Extensions
{
    public static IServiceCollection AddSupervisorServices(this IServiceCollection services)
    {
        // AddAgentOptions includes ValidateOnStart, so invalid agent settings also stop the
        // supervisor from starting.
        services.AddAgentOptions()
            .AddHostedService<InstallationCleanupJob>()
            .AddScoped<ICredentialsValidator<ServiceUser>, WindowsServiceCredValidator>()
            .AddGrpc();
        return services;
    }

    public static WebApplicationBuilder ConfigureNamedPipes(this WebApplicationBuilder builder)
    {
        var agentWindowsServices = builder.Configuration.GetAgentWindowsServices();
        var agentService = agentWindowsServices.MainServiceInfo.ToService();
        // Refresh reloads the service state, so the existence and account checks below see the
        // current installation.
        agentService.Refresh();

        // If the agent service is not installed, no ACL is applied and the pipe transport keeps
        // its default options.
        if (!agentService.Exists())
        {
            Log.Information("The agent service does not exist, skipping named pipe configuration");
            return builder;
        }

        var (userName, domain) = agentService.GetCurrentServiceUser();
        // Without a service account there is no identity to grant pipe access to.
        if (userName == null)
        {
            Log.Information("The agent service does not have a service user, skipping named pipe configuration");
            return builder;
        }

        // The account name is translated to a SID for the access rule. An account that cannot be
        // mapped throws here, during startup.
        var agentServiceUser =
            (SecurityIdentifier)new NTAccount(domain, userName).Translate(typeof(SecurityIdentifier));

        var currentUser = WindowsIdentity.GetCurrent().User ??
                          throw new InvalidOperationException(
                              "Unable to determine current user for the Supervisor service");
        builder.WebHost.UseNamedPipes(opts =>
        {
            var pipeSecurity = new System.IO.Pipes.PipeSecurity();
            // allow to connect
            pipeSecurity.AddAccessRule(new System.IO.Pipes.PipeAccessRule(agentServiceUser,
                System.IO.Pipes.PipeAccessRights.ReadWrite, AccessControlType.Allow));

            // allow full control to current user (to create the named pipe server)
            pipeSecurity.AddAccessRule(new System.IO.Pipes.PipeAccessRule(currentUser,
                System.IO.Pipes.PipeAccessRights.FullControl, AccessControlType.Allow));

            opts.PipeSecurity = pipeSecurity;
            // Turning off CurrentUserOnly leaves access to the ACL above, which the agent service
            // needs when it runs under a different account than the supervisor.
            opts.CurrentUserOnly = false;
        });

        return builder;
    }

    public static string GetPipeName(this IConfiguration configuration)
    {
        var environment = configuration.GetSection("Agent:Environment").Get<string>();
        // A missing environment is reported as an OptionsValidationException, the same way options
        // validation reports failures. For example, "Production" gives the pipe name
        // CALTANOR.RelayProxy.Agent.Supervisor.Production.
        if (environment == null)
            throw new OptionsValidationException(nameof(AgentOptions.Environment), typeof(AgentOptions),
                ["Required option " + nameof(AgentOptions.Environment) + " is missing in configuration"]);

        return GetPipeName(environment);
    }

    private static string GetPipeName(string environmentName) =>
        "CALTANOR.RelayProxy.Agent.Supervisor." + environmentName;

    /// <summary>
    /// Adds the necessary services to connect to the supervisor service via grpc
    /// </summary>
    /// <param name="services"></param>
    /// <param name="configuration"></param>
    /// <returns></returns>
    public static IServiceCollection AddAgentSupervisorClient(this IServiceCollection services,
        IConfiguration configuration)
    {
        services.AddGrpcClient<SupervisorIpcService.SupervisorIpcServiceClient>(client =>
        {
            // The http scheme means plain HTTP/2 without TLS. The actual connection comes from
            // ConnectCallback, so no DNS lookup or TCP socket is made for this host name.
            client.Address = new Uri("http://caltanor-relay-proxy-agent-supervisor.local");
        }).UseSocketsHttpHandler((handler, _) =>
        {
            // A WebProxy without an address sends requests directly, so a process-wide
            // HttpClient.DefaultProxy set from agent data does not apply to pipe traffic.
            handler.Proxy = new WebProxy();
            // A pipe that nobody serves (no supervisor running) fails the call instead of waiting for ever.
            handler.ConnectTimeout = TimeSpan.FromSeconds(5);
            // The pipe name is resolved when the handler is built, so a missing Agent:Environment
            // fails the client at that moment.
            var factory = new NamedPipesConnectionFactory(configuration.GetPipeName());
            handler.ConnectCallback = factory.ConnectAsync;
        });
        return services;
    }
}
