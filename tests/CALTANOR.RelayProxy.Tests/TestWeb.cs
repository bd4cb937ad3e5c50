/*
 * Starts throwaway web apps on a loopback port the OS picks, polls conditions against a deadline,
 * creates temp directories, and supplies an options monitor that returns one fixed value.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace CALTANOR.RelayProxy.Tests;

/// <summary>
/// Small loopback web servers for tests, and waits with a bound.
/// </summary>
internal static class TestWeb
{
    public static async Task<(WebApplication App, string Address)> StartAsync(Action<WebApplication> map)
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS choose a free port, so the real address is known only after
        // StartAsync and is read from the server's address feature.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        map(app);
        await app.StartAsync();
        return (app, app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First());
    }

    public static async Task WaitUntil(Func<bool> condition, int seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            // The condition is checked before the deadline, so with seconds 0 a true condition
            // still passes and a false one fails at once.
            Assert.True(DateTime.UtcNow < end, "condition not met in time");
            await Task.Delay(20);
        }
    }

    public static string NewTempDirectory() => Directory.CreateTempSubdirectory("relay-agent-test").FullName;
}

internal sealed class FixedOptionsMonitor<T>(T value) : IOptionsMonitor<T>
{
    public T CurrentValue => value;
    public T Get(string? name) => value;
    /// <summary>
    /// The value never changes, so listeners are never stored or called.
    /// </summary>
    public IDisposable? OnChange(Action<T, string?> listener) => null;
}
