/*
 * Tests the update check against a tiny HTTP server on the loopback interface: Feed listens on a
 * free port and answers each new connection with the next body in order. With no feed set the
 * status must be Unavailable; pointed at the server, newer, older and unparsable bodies must give
 * Available, UpToDate and Unavailable. Feed is static, so the finally block resets it for other
 * tests.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using GalbeTor.Core.Updates;

namespace GalbeTor.Tests.Core;

public class UpdatesTests
{
    /// <summary>A release feed on this machine that answers each request with the next body.</summary>
    private static async Task<Uri> Feed(params string[] bodies)
    {
        // Port 0 lets the system pick a free port, which the returned URI reads back from the
        // listener.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            foreach (var body in bodies)
            {
                using var client = await listener.AcceptTcpClientAsync();
                using var stream = client.GetStream();
                var request = new byte[4096];
                // The request is read once and ignored; any request gets the next body.
                await stream.ReadAsync(request);
                var content = Encoding.UTF8.GetBytes(body);
                await stream.WriteAsync(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {content.Length}\r\nConnection: close\r\n\r\n"));
                await stream.WriteAsync(content);
            }
            listener.Stop();
        });
        return new Uri($"http://{IPAddress.Loopback}:{((IPEndPoint)listener.LocalEndpoint).Port}/releases/latest");
    }

    [Fact]
    public async Task TheFeedsNewestVersionIsComparedWithThisBuild()
    {
        Assert.Equal(UpdateCheckStatus.Unavailable, (await GalbeTorUpdates.CheckAsync(CancellationToken.None)).Status);
        try
        {
            // The bodies are served in the same order as the three checks below.
            GalbeTorUpdates.Feed = await Feed("{\"version\":\"99.1.0\"}", "{\"version\":\"0.9\"}", "not json");
            var newer = await GalbeTorUpdates.CheckAsync(CancellationToken.None);
            Assert.Equal((UpdateCheckStatus.Available, new Version(99, 1, 0)), (newer.Status, newer.Version));
            Assert.Equal(UpdateCheckStatus.UpToDate, (await GalbeTorUpdates.CheckAsync(CancellationToken.None)).Status);
            Assert.Equal(UpdateCheckStatus.Unavailable, (await GalbeTorUpdates.CheckAsync(CancellationToken.None)).Status);
        }
        finally { GalbeTorUpdates.Feed = null; }
    }
}
