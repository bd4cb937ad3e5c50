/*
 * Tests for the connector library's building blocks, each on inputs built in place: one-time token
 * creation and checking, the server URI taken from options, the middleware that moves a path
 * segment into the path base, the Result helpers and their HTTP status, the background job loop,
 * and the WebSocket transport. The job test resolves a hosted service from a service provider and
 * starts it by hand. The transport test starts a small web app through TestWeb and connects a
 * WebSocketConnectionContext to it, so bytes go both ways over a real socket.
 * ConnectorOptionsValidationTests feeds hand-built options to the validators and reads their
 * failure messages.
 */
using System.Buffers;
using CALTANOR.RelayProxy.Connector.Interfaces;
using CALTANOR.RelayProxy.Connector.Middleware;
using CALTANOR.RelayProxy.Connector.Options;
using CALTANOR.RelayProxy.Connector.Transport;
using CALTANOR.RelayProxy.Shared;
using CALTANOR.RelayProxy.Shared.Extensions;
using CALTANOR.RelayProxy.Utils.RelayBackgroundJob;
using CALTANOR.RelayProxy.Utils.Result;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Net.WebSockets;
using System.Text;

namespace CALTANOR.RelayProxy.Tests;

public class LibraryTests
{
    [Fact]
    public void OneTimeToken_created_tokens_pass_the_check_and_altered_ones_fail()
    {
        // Three random six-character segments follow the prefix, and a final segment of six
        // upper-case hex digits serves as the checksum; the pattern fixes this shape exactly.
        var token = OneTimeToken.CreateToken(3);
        Assert.Matches("^CALTANOR(-[A-Za-z0-9]{6}){3}-[0-9A-F]{6}$", token);
        Assert.Empty(OneTimeToken.CheckTokenFormat(token));
        // Lower-casing only the last six characters changes the checksum segment alone, and the
        // check still passes, so the checksum is compared without regard to case.
        Assert.Empty(OneTimeToken.CheckTokenFormat(token[..^6] + token[^6..].ToLowerInvariant()));

        var segments = token.Split('-');
        // Swapping the first random segment keeps the token well formed but breaks its checksum;
        // choosing "BBBBBB" when the segment is already "AAAAAA" makes sure the value really
        // changes.
        segments[1] = segments[1] == "AAAAAA" ? "BBBBBB" : "AAAAAA";
        // Only the checksum message comes back, so every format rule still holds for the altered
        // token.
        Assert.Equal(["Checksum does not match"], OneTimeToken.CheckTokenFormat(string.Join('-', segments)));
        // "XYZ-123" fails two rules, and both messages come back in this order, so the check
        // gathers all errors rather than stopping at the first.
        Assert.Equal(["Token does not contain enough segments", "Token does not start with CALTANOR"], OneTimeToken.CheckTokenFormat("XYZ-123"));
        Assert.Throws<ArgumentOutOfRangeException>(() => OneTimeToken.CreateToken(0));
    }

    /// <summary>
    /// The rows show that a server path is kept and a trailing slash on it is not doubled: with or
    /// without that slash the result is the same, and the tenant always ends in a slash.
    /// </summary>
    [Theory]
    [InlineData("https://relay.local", "t1", "https://relay.local/t1/")]
    [InlineData("https://relay.local/base", "t1", "https://relay.local/base/t1/")]
    [InlineData("https://relay.local/base/", "t1", "https://relay.local/base/t1/")]
    public void ConnectorOptions_BaseServerUri_keeps_the_server_path_and_appends_the_tenant(string serverUrl, string tenant, string expected)
    {
        var options = new ConnectorOptions { ServerUrl = serverUrl, CaltanorTenantId = tenant };
        Assert.Equal(expected, options.BaseServerUri.ToString());
    }

    /// <summary>
    /// First row: "/clusterId/a/b" gives base "/clusterId" and path "/a/b". Third row: the existing
    /// base "/sub/" loses its trailing slash before the segment is added, giving "/sub/clusterId".
    /// A path of only "/" has no segment to move and is left as it is.
    /// </summary>
    [Theory]
    [InlineData("", "/clusterId/a/b", "/clusterId", "/a/b")]
    [InlineData("", "/clusterId", "/clusterId", "")]
    [InlineData("/sub/", "/clusterId/a", "/sub/clusterId", "/a")]
    [InlineData("", "/", "", "/")]
    public async Task BasePathMiddleware_moves_the_first_segment_to_the_path_base(string pathBase, string path, string expectedBase, string expectedPath)
    {
        var context = new DefaultHttpContext();
        context.Request.PathBase = pathBase;
        context.Request.Path = path;
        // The next delegate does nothing, so only the middleware's own change to the request is
        // seen.
        await new BasePathMiddleware(_ => Task.CompletedTask).InvokeAsync(context);
        // An empty PathBase or Path can have a null Value, which is read here as "".
        Assert.Equal(expectedBase, context.Request.PathBase.Value ?? "");
        Assert.Equal(expectedPath, context.Request.Path.Value ?? "");
    }

    [Fact]
    public async Task Result_helpers_change_errors_and_leave_successes_alone()
    {
        // Error("Failed") sets the title; the chained helpers then set the type and the
        // description on that same error.
        var error = Result.Error<int>("Failed").WithErrorType(ResultErrorType.NOT_FOUND).WithErrorDescription("missing");
        Assert.True(error.IsError);
        Assert.Equal(("Failed", "missing", ResultErrorType.NOT_FOUND), (error.Error.Title, error.Error.Description, error.Error.Type));

        // On a success the same helpers change nothing, so Error stays null.
        var success = Result.Success().WithErrorDescription("ignored").WithErrorType(ResultErrorType.GONE);
        Assert.True(success.IsSuccess);
        Assert.Null(success.Error);

        // Logging and problem-details services are registered so the result can resolve them while
        // it writes the response, and the MemoryStream body gives it somewhere to write.
        var ctx = new DefaultHttpContext { RequestServices = new ServiceCollection().AddLogging().AddProblemDetails().BuildServiceProvider() };
        ctx.Response.Body = new MemoryStream();
        await error.ToIResultResponse().ExecuteAsync(ctx);
        // NOT_FOUND becomes status 404.
        Assert.Equal(404, ctx.Response.StatusCode);
    }

    /// <summary>
    /// Only the first cycle throws. Delay is an hour, so a second run within the test can only come
    /// from DelayOnError, and a third only from a continuation.
    /// </summary>
    private sealed class FlakyJob : IRelayBackgroundJob<FlakyJob>
    {
        /// <summary>
        /// A field, not a property, so Interlocked can take it by ref; the test thread reads it
        /// while the job's loop writes it.
        /// </summary>
        public int Runs;
        public TimeSpan Delay => TimeSpan.FromHours(1);
        public TimeSpan DelayOnError => TimeSpan.FromMilliseconds(20);

        /// <summary>
        /// Increment returns the new count, so run 1 throws from inside the expression before any
        /// Task is returned, and later runs complete at once.
        /// </summary>
        public Task RunCycleAsync(IServiceScope sc, CancellationToken cancellationToken) =>
            Interlocked.Increment(ref Runs) == 1 ? throw new InvalidOperationException("first run fails") : Task.CompletedTask;
    }

    [Fact]
    public async Task Background_job_retries_after_DelayOnError_and_runs_again_when_continued()
    {
        // The provider is built with just this registration, and Single() checks that it yields
        // exactly one hosted service.
        await using var provider = new ServiceCollection().AddLogging().AddRelayBackgroundJob<FlakyJob>().BuildServiceProvider();
        // The cast holds because the job registration resolves to the FlakyJob class itself.
        var job = (FlakyJob)provider.GetRequiredService<IRelayBackgroundJob<FlakyJob>>();
        var context = provider.GetRequiredService<IRelayJobContext<FlakyJob>>();
        var hosted = provider.GetServices<IHostedService>().Single();
        await hosted.StartAsync(CancellationToken.None);

        // The failed first cycle is retried after the short DelayOnError, not the hour-long Delay.
        await TestWeb.WaitUntil(() => job.Runs == 2 && context.Status == RelayJobStatus.SUCCESS);
        // After the successful retry the context still keeps the first cycle's exception.
        Assert.True(context.TryGetLastError(out var error));
        Assert.Equal("first run fails", error.Message);

        // The continuation cuts short the hour-long Delay, so a third run follows quickly.
        context.TriggerContinuation();
        await TestWeb.WaitUntil(() => job.Runs == 3);
        // The loop is stopped before the provider is disposed at the end of the method.
        await hosted.StopAsync(CancellationToken.None);
    }

    /// <summary>
    /// Returns one fixed options instance, so the connection sends exactly this test's agent and
    /// targets.
    /// </summary>
    private sealed class FixedConfigProvider(ConnectorOptions options) : ILocalConnectorConfigProvider
    {
        public Task<ConnectorOptions> GetConfigAsync(CancellationToken token = default) => Task.FromResult(options);
    }

    [Fact]
    public async Task WebSocketConnectionContext_carries_bytes_both_ways_and_ends_when_the_socket_closes()
    {
        // Written by the server handler and checked after the exchange to see what the client sent
        // with its upgrade request.
        string? seenAuth = null, seenTargets = null;
        var (app, address) = await TestWeb.StartAsync(app =>
        {
            app.UseWebSockets();
            // The server reads exactly five bytes, sends them back upper-cased, then closes the
            // socket normally; that close is what ends the client's input.
            app.Map("/tunnel", async (HttpContext http) =>
            {
                seenAuth = http.Request.Headers.Authorization;
                // Each target is flattened as "name:type/agentId", matching the string expected at
                // the end of the test.
                var info = http.GetConnectorInformationFromContext();
                seenTargets = string.Join(",", info.ListeningTargets.Select(t => $"{t.Key}:{t.Value.Type}/{info.AgentId}"));
                using var socket = await http.WebSockets.AcceptWebSocketAsync();
                await using var stream = WebSocketStream.Create(socket, WebSocketMessageType.Binary);
                var buffer = new byte[5];
                await stream.ReadExactlyAsync(buffer);
                await stream.WriteAsync(Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(buffer).ToUpperInvariant()));
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            });
        });
        // Discarding the app into `_` under await using stops the server when the test ends.
        await using var _ = app;

        var agentId = Guid.NewGuid();
        var options = new ConnectorOptions
        {
            ServerUrl = address, CaltanorTenantId = "t1", AgentId = agentId,
            Targets = [new Target { Name = "web", Url = "http://127.0.0.1:1", Type = ConnectorTargetType.CALTANOR_CLOUD_ONLY }]
        };
        // Replacing "http" turns the server's http address into a ws one. "token-1" is sent as a
        // bearer token, as the Authorization check below shows.
        var connection = await WebSocketConnectionContext.ConnectAsync(new Uri(address.Replace("http", "ws") + "/tunnel"), "token-1",
            new FixedConfigProvider(options), CancellationToken.None);

        await connection.Transport.Output.WriteAsync(Encoding.ASCII.GetBytes("hello"));
        var received = new List<byte>();
        // Input is drained until the pipe completes, which happens once the server has closed the
        // socket; the five bytes can arrive across several reads.
        while (true)
        {
            var result = await connection.Transport.Input.ReadAsync();
            received.AddRange(result.Buffer.ToArray());
            // Marking the whole buffer consumed lets the next ReadAsync wait for new data instead
            // of handing back the same bytes.
            connection.Transport.Input.AdvanceTo(result.Buffer.End);
            if (result.IsCompleted) break;
        }

        Assert.Equal("HELLO", Encoding.ASCII.GetString(received.ToArray()));
        Assert.Equal("Bearer token-1", seenAuth);
        Assert.Equal($"web:{ConnectorTargetType.CALTANOR_CLOUD_ONLY}/{agentId}", seenTargets);
        // ConnectionClosed may be cancelled slightly after the input completes, so it is polled
        // rather than checked once.
        await TestWeb.WaitUntil(() => connection.ConnectionClosed.IsCancellationRequested);
        await connection.DisposeAsync();
    }
}

public class ConnectorOptionsValidationTests
{
    /// <summary>
    /// Tenant and server URL are always valid here, so a failure can only come from the targets
    /// passed in.
    /// </summary>
    private static ConnectorOptions Options(params Target[] targets) =>
        new() { CaltanorTenantId = "t1", ServerUrl = "http://127.0.0.1:1", Targets = [.. targets] };

    /// <summary>
    /// The default URL is valid, so a call with only a name tests the name rule alone.
    /// </summary>
    private static Target Target(string name, string url = "http://127.0.0.1:8000") => new() { Name = name, Url = url };

    [Fact]
    public void Connector_options_need_valid_target_names_and_urls_and_at_least_one_target()
    {
        var validator = new ValidateConnectorOptions();
        // The first argument is the options name; null is passed for the unnamed options.
        Assert.True(validator.Validate(null, Options(Target("files-1"))).Succeeded);
        // A space in the name breaks the name rule, and the message names the failing member with
        // its list index.
        Assert.Contains("Targets[0].Name must match", validator.Validate(null, Options(Target("my files"))).FailureMessage);
        Assert.Contains("Targets[0].Url must match", validator.Validate(null, Options(Target("files", "ftp://host"))).FailureMessage);
        // With no targets at all the failure mentions Targets.
        Assert.Contains("Targets", validator.Validate(null, Options()).FailureMessage);
        // A retry delay of one second is below the five-second minimum and yields the range
        // message.
        Assert.StartsWith("The value must be greater than or equal to 00:00:05", validator.Validate(null, new ConnectorOptions
        {
            CaltanorTenantId = "t1", ServerUrl = "http://127.0.0.1:1", Targets = [Target("files")], RequestRetryDelayMin = TimeSpan.FromSeconds(1)
        }).FailureMessage);
    }

    [Fact]
    public void Target_names_must_be_unique_ignoring_case_and_the_api_key_is_required()
    {
        // "files" and "FILES" clash, so names are compared without regard to case.
        Assert.Equal("Duplicate target names are not allowed", new ValidateConnectorTargetKeys().Validate(null, Options(Target("files"), Target("FILES"))).FailureMessage);
        Assert.True(new ValidateConnectorTargetKeys().Validate(null, Options(Target("files"), Target("web"))).Succeeded);
        // null! gets a null key past the nullable check so the validator's own required check can
        // fail.
        Assert.True(new ValidateConnectorAuthOptions().Validate(null, new ConnectorAuthOptions { ApiKey = null! }).Failed);
    }
}
