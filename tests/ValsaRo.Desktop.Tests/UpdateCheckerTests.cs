/*
 * Checks the update checker against a real HTTP server on loopback. A feed whose version is newer
 * than 1.0.0 must be reported as Available with that version string. Once the server stops, the
 * same check must return Unavailable rather than throw.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ValsaRo.Desktop.Services.Updates;

namespace ValsaRo.Desktop.Tests;

public class UpdateCheckerTests
{
    [Fact]
    public async Task A_newer_feed_version_is_offered_and_a_dead_feed_is_unavailable_without_throwing()
    {
        // Binding to port 0 makes the OS pick a free port, which is released at once so that
        // HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var body = Encoding.UTF8.GetBytes("""{"version":"9.1","publicada":"2025-11-02","paquetes":[]}""");
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });
        var options = UpdateOptions.Default with { FeedUrl = new Uri($"http://127.0.0.1:{port}/api/version/ORIONMIG") };

        var outcome = await new UpdateChecker(options, null).CheckAsync(new Version(1, 0, 0));
        await serve;
        Assert.Equal(UpdateState.Available, outcome.State);
        Assert.Equal("9.1", outcome.Version);

        listener.Stop();
        // Nothing listens on the port any more, so the request fails, and the checker must turn
        // that failure into a state.
        var down = await new UpdateChecker(options, null).CheckAsync(new Version(1, 0, 0));
        Assert.Equal(UpdateState.Unavailable, down.State);
        Assert.False(down.HasUpdate);
    }
}
