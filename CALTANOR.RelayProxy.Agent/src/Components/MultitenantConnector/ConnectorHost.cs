/*
 * Runs one tenant's relay connector as its own slim ASP.NET Core application inside the agent,
 * served through a tunnel transport at an address built from the tenant id, and logging to its own
 * Serilog file. The constructor builds the application. StartAsync launches RunAsync and keeps its
 * task, and IsRunning reads that task's state, so a stopped or faulted host gets a new application
 * on its next start. A shared level switch lets SetLogLevel change the running logger's verbosity,
 * and the status and connection count come from the current application's service container.
 */
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;
using CALTANOR.RelayProxy.Agent.Interfaces;
using CALTANOR.RelayProxy.Agent.Options;
using CALTANOR.RelayProxy.Connector.ConnectorStatus;
using CALTANOR.RelayProxy.Connector.Extensions;
using CALTANOR.RelayProxy.Connector.Transport;
using CALTANOR.RelayProxy.Shared;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using System;
using System.IO;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;

namespace CALTANOR.RelayProxy.Agent.Components.MultitenantConnector
{
    public class ConnectorHost : IAsyncDisposable
    {
        /// <summary>
        /// Replaced with a fresh application when StartAsync runs after an earlier run ended, so
        /// members that read Services use the current application.
        /// </summary>
        private WebApplication connectorHost;
        private readonly ConnectorConfig config;

        private readonly IDataRepository<AgentData> dataRepository;
        private readonly IOptionsMonitor<AgentOptions> optionsMonitor;
        /// <summary>
        /// This one switch outlives every rebuilt application and each logger reads its level from
        /// it, so SetLogLevel takes effect on the running logger without a rebuild.
        /// </summary>
        private readonly LoggingLevelSwitch logLevelSwitch = new LoggingLevelSwitch(LogEventLevel.Information);

        private Task? connectorRunTask;

        public ConnectorHost(ConnectorConfig config, IDataRepository<AgentData> dataRepository, IOptionsMonitor<AgentOptions> optionsMonitor)
        {
            this.optionsMonitor = optionsMonitor;
            this.dataRepository = dataRepository;
            TenantId = config.TenantId;
            this.config = config;

            // Built here rather than in StartAsync, so status and connection count can be read
            // before the first start.
            connectorHost = CreateWebApplication(config);
        }

        public string TenantId { get; init; }

        public async ValueTask DisposeAsync()
        {
            // Stopping first lets a running application shut down before disposal; a host that is
            // not running goes straight to disposal.
            await StopAsync();
            await connectorHost.DisposeAsync();
        }



        private WebApplication CreateWebApplication(ConnectorConfig connectorConfig)
        {
            // Runs again on every rebuild, so a restart resets the level to the configured one and
            // drops any later SetLogLevel change.
            SetLogLevel(connectorConfig.LogLevel);

            var builder = WebApplication.CreateSlimBuilder();
            // Removes default sources such as appsettings files, environment variables and command
            // line, so the connector takes no settings from the agent's environment.
            builder.Configuration.Sources.Clear();

            var tunnelAddress = new Uri("http://" + connectorConfig.TenantId + SharedConstants.RELAY_TARGET_TENANT_DOMAIN_POSTFIX);

            builder.Services.ConfigureHttpJsonOptions(options =>
            {
                // Configure AOT-friendly serialization
                options.SerializerOptions.TypeInfoResolverChain.Add(SharedJsonSerializerContext.Default);
            });

            // Only the data repository instance is shared with the agent, so credentials saved by
            // the connector land in the agent's data.
            builder.Services
                .AddMemoryCache()

                // share the agent's data repository with the connector services
                .AddSingleton<IDataRepository<AgentData>>(dataRepository)

                .AddRelayYarpServices()
                .AddRelayServerApiClients()
                .AddRelayRefreshTokenAuth<ConnectorTokenStore>()
                .AddRelayDiscoveryService()

                // add a connector options provider which reads the connector config from the AgentData
                .AddSingleton<Connector.Interfaces.ILocalConnectorConfigProvider>(sp => new ConnectorOptionsProvider(connectorConfig.TenantId, sp.GetRequiredService<IDataRepository<AgentData>>(), optionsMonitor, sp.GetRequiredService<ILogger<ConnectorOptionsProvider>>()));

            // A relative ConnectorLogsPath resolves against the process working directory, and
            // each tenant gets its own subfolder.
            var connectorLogs = Path.GetFullPath(optionsMonitor.CurrentValue.ConnectorLogsPath);
            connectorLogs = Path.Combine(connectorLogs, connectorConfig.TenantId);
            if (!Directory.Exists(connectorLogs))
            {
                Directory.CreateDirectory(connectorLogs);
            }

            // Serilog inserts the day stamp before the extension, so tenant acme gets files like
            // relay-connector-acme-<day>.log, and 31 of them are kept. The size limit is
            // 1024*1024*1024 = 1,073,741,824 bytes; with rollOnFileSizeLimit false, writing to a
            // day's file stops at that size until the next day.
            string connectorLogFile = Path.Combine(connectorLogs, $"relay-connector-{connectorConfig.TenantId}-.log");

            // Drops the default providers so this application logs only to the tenant's Serilog
            // file.
            builder.Logging.ClearProviders();

          
            var log = new LoggerConfiguration()
                .Enrich.WithEnvironmentName()
                .Enrich.WithEnvironmentUserName()
                .Enrich.WithThreadId()
                .Enrich.WithThreadName()
                .Enrich.FromLogContext()
                .WriteTo.File(
                path: connectorLogFile,
                retainedFileCountLimit: 31,
                rollingInterval: Serilog.RollingInterval.Day,
                rollOnFileSizeLimit: false,
                fileSizeLimitBytes: 1024 * 1024 * 1024
                )
                .MinimumLevel.ControlledBy(logLevelSwitch)
                .CreateLogger();

            // dispose is true, so disposing the host disposes this logger and closes its file.
            builder.Logging.AddSerilog(log, dispose: true);

            
            // Set on the builder before Build, because the server transport cannot be changed once
            // the application is built.
            builder.WebHost.UseTunnelTransport(tunnelAddress, 400);

            var app = builder.Build();
            app.UseRelayConnector();

            return app;
        }


        /// <summary>
        /// Returns without awaiting startup; a failure while starting or running only shows as a
        /// completed run task, which IsRunning reports as not running.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken= default)
        {
            if (IsRunning())
            {
                return Task.CompletedTask;
            }

            // A run disposes its application when it ends, so a host that ran before gets a new one.
            if (connectorRunTask != null)
            {
                connectorHost = CreateWebApplication(config);
            }

            // we need this to keep the application alive,
            connectorRunTask = connectorHost.RunAsync();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Does nothing when not running. Stopping the application ends the run begun in
        /// StartAsync, after which the next StartAsync builds a new application.
        /// </summary>
        public async Task StopAsync(CancellationToken cancellationToken = default)
        {
            if(!IsRunning())
            {
                return;
            }
            await connectorHost.StopAsync(cancellationToken);
        }



        /// <summary>
        /// CRITICAL maps to Fatal and TRACE to Verbose; a value outside the six cases leaves the
        /// current level unchanged.
        /// </summary>
        public void SetLogLevel(ConnectorLogLevel logLevel)
        {
            switch (logLevel)
            {
                case ConnectorLogLevel.CRITICAL:
                    logLevelSwitch.MinimumLevel = LogEventLevel.Fatal;
                    break;

                case ConnectorLogLevel.ERROR:
                    logLevelSwitch.MinimumLevel = LogEventLevel.Error;
                    break;

                case ConnectorLogLevel.WARNING:
                    logLevelSwitch.MinimumLevel = LogEventLevel.Warning;
                    break;

                case ConnectorLogLevel.INFORMATION:
                    logLevelSwitch.MinimumLevel = LogEventLevel.Information;
                    break;

                case ConnectorLogLevel.DEBUG:
                    logLevelSwitch.MinimumLevel = LogEventLevel.Debug;
                    break;

                case ConnectorLogLevel.TRACE:
                    logLevelSwitch.MinimumLevel = LogEventLevel.Verbose;
                    break;

                default:

                    break;
            }
        }

        /// <summary>
        /// Inverse of SetLogLevel; the default branch answers WARNING for any level outside the six
        /// mapped ones.
        /// </summary>
        public ConnectorLogLevel GetLogLevel()
        {
            switch (logLevelSwitch.MinimumLevel)
            {
                case LogEventLevel.Fatal:
                    return ConnectorLogLevel.CRITICAL;

                case LogEventLevel.Error:
                    return ConnectorLogLevel.ERROR;

                case LogEventLevel.Warning:
                    return ConnectorLogLevel.WARNING;

                case LogEventLevel.Information:
                    return ConnectorLogLevel.INFORMATION;

                case LogEventLevel.Debug:
                    return ConnectorLogLevel.DEBUG;

                case LogEventLevel.Verbose:
                    return ConnectorLogLevel.TRACE;

                default:
                    return ConnectorLogLevel.WARNING;
            }
        }

        /// <summary>
        /// Returns the current number of established TCP connections between the relay server and the agent
        /// </summary>
        /// <returns></returns>
        public int GetTunnelConnectionCount()
        {
            // Resolved from the current application's container, so after a rebuild the count
            // comes from the new run.
            var connectionRepo = connectorHost.Services.GetRequiredService<ITunnelConnectionRepository>();
            return connectionRepo.GetConnectionCount();
        }

        /// <summary>
        /// Retrieves the current status of connection between relay server and agent 
        /// </summary>
        /// <returns></returns>
        public IConnectorStatus GetConnectorStatus()
        {
            var statusContext = connectorHost.Services.GetRequiredService<IConnectorStatusContext>();
            return statusContext.CurrentStatus;
        }


        /// <summary>
        /// A host that stopped or faulted counts as not running, which allows StartAsync to run
        /// the same instance again with a new application.
        /// </summary>
        public bool IsRunning()
        {
            // Null means StartAsync has never run on this instance.
            if(connectorRunTask == null)
            {
                return false;
            }

            // IsCompleted is also true for a faulted or cancelled run, so a crashed connector
            // counts as stopped.
            if(connectorRunTask.IsCompleted)
            {

                return false;
            }

            return true;
        }
    }




}
