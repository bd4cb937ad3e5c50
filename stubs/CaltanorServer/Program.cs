// Stand-in for the on-premises CALTANOR Server (not part of this repository). Its web console
// answers the probes and /api/info as the agent reads them; its object loader and OWIN endpoints
// answer any request with the endpoint and path it reached.
var builder = WebApplication.CreateBuilder(args);
var settings = builder.Configuration.GetSection("CaltanorServer");
var endpoints = new Dictionary<int, string>
{
    [settings.GetValue<int>("ObjectLoaderPort")] = "object loader",
    [settings.GetValue<int>("OwinPrivatePort")] = "OWIN private",
    [settings.GetValue<int>("OwinPublicPort")] = "OWIN public",
    [settings.GetValue<int>("WebConsolePort")] = "web console",
};
builder.WebHost.UseUrls(endpoints.Keys.Select(port => $"http://127.0.0.1:{port}").ToArray());

var app = builder.Build();
var started = DateTimeOffset.Now;
var startupTime = TimeSpan.FromSeconds(settings.GetValue<int>("StartupSeconds"));
bool IsStarted() => DateTimeOffset.Now - started >= startupTime;

app.Use(async (context, next) =>
{
    var endpoint = endpoints[context.Connection.LocalPort];
    if (endpoint == "web console")
    {
        await next(context);
        return;
    }

    await context.Response.WriteAsync($"CALTANOR Server {endpoint} endpoint reached: {context.Request.Method} {context.Request.Path}{context.Request.QueryString}");
});

app.MapGet("/probe/startup", () => Results.StatusCode(IsStarted() ? 200 : 503));
app.MapGet("/probe/ready", () => Results.StatusCode(IsStarted() ? 200 : 503));
app.MapGet("/probe/live", () => Results.Ok());
if (settings.GetValue<bool>("HasInfoApi"))
{
    app.MapGet("/api/info", () => Results.Json(new Dictionary<string, object>
    {
        ["SoftwareVersion"] = "MetaTool Version " + settings["SoftwareVersion"],
        ["MetaToolPath"] = Path.GetFullPath(settings["MetatoolConfigPath"] ?? "metatool.ini"),
        ["ServerStarted"] = started
    }));
}

app.Run();
