// A standalone connector: configured from the "Connector" section, authenticated with client
// credentials, serving the relay's tunnels and forwarding to the configured targets.
using CALTANOR.RelayProxy.Connector.Extensions;

var builder = WebApplication.CreateSlimBuilder(args);
builder.Services
    .AddMemoryCache()
    .AddRelayOptionsConfigProvider()
    .AddRelayClientCredentialsAuth()
    .AddRelayServerApiClients()
    .AddRelayDiscoveryService()
    .AddRelayYarpServices();
builder.WebHost.UseTunnelTransport(new Uri("http://standalone.relay.app"));

var app = builder.Build();
app.UseRelayConnector();
app.Run();
