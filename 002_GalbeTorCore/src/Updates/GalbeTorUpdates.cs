using System.Net.Http.Headers;
using System.Text.Json;

namespace GalbeTor.Core.Updates;

/// <summary>
/// Asks the release feed for the newest version and compares it with this build's own. The feed
/// answers a GET with JSON holding a "version" string, e.g. {"version":"1.4.0"}.
/// </summary>
public static class GalbeTorUpdates
{
    /// <summary>Address of the release feed, a setting of the host; none means no check.</summary>
    public static Uri? Feed { get; set; }

    public static async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellation)
    {
        if (Feed is not { } feed) return new(UpdateCheckStatus.Unavailable);
        Version current = typeof(GalbeTorUpdates).Assembly.GetName().Version ?? new Version(0, 0);
        try
        {
            using var client = new HttpClient();
            client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("GalbeTor", current.ToString()));
            using HttpResponseMessage response = await client.GetAsync(feed, cancellation).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            using JsonDocument document = JsonDocument.Parse(
                await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false));
            var newest = Version.Parse(document.RootElement.GetProperty("version").GetString()!);
            return new(newest > current ? UpdateCheckStatus.Available : UpdateCheckStatus.UpToDate, newest);
        }
        // A feed that cannot be reached or read gives Unavailable; cancellation still cancels.
        catch (Exception exception) when (exception is HttpRequestException or JsonException or
            KeyNotFoundException or InvalidOperationException or FormatException or ArgumentException or
            OverflowException)
        {
            return new(UpdateCheckStatus.Unavailable);
        }
    }
}
