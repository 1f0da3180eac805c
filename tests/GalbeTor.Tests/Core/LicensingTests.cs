/*
 * Tests the licensing clients against an in-process HTTP handler: Server returns whatever its
 * callback builds, and Lease echoes the request's product, licence id, hardware and nonce into a
 * lease signed with a chosen P-256 key. The online check must accept only a lease signed by the
 * configured public key that has not yet expired, and must surface error statuses. Activation
 * tests check how refusals and malformed codes are reported, and the native bridge test checks
 * that it demands a licence and gives neither use nor a hardware id.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalbeTor.Core.Licensing;

namespace GalbeTor.Tests.Core;

public class LicensingTests
{
    private const string LicenseId = "0123456789abcdef0123456789abcdef";

    /// <summary>A server stand-in: answers with the status and body the test gives it.</summary>
    private sealed class Server(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Answers with an already completed task and ignores the cancellation token.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            Task.FromResult(answer(request));
    }

    /// <summary>Signs a lease for the request's own nonce with the given key.</summary>
    private static HttpResponseMessage Lease(HttpRequestMessage request, ECDsa key, long expiresAt)
    {
        // Reads back what the client sent, so the lease carries the very nonce the client is
        // waiting for.
        var asked = JsonDocument.Parse(request.Content!.ReadAsStringAsync().Result).RootElement;
        // These UTF-8 bytes are both signed and sent in base64, so the client checks the signature
        // over exactly the bytes it decodes.
        var lease = JsonSerializer.SerializeToUtf8Bytes(new
        {
            product = asked.GetProperty("product").GetString(), license_id = asked.GetProperty("license_id").GetString(),
            hardware = asked.GetProperty("hardware").GetString(), nonce = asked.GetProperty("nonce").GetString(),
            issued_at = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), expires_at = expiresAt
        });
        return new(HttpStatusCode.OK)
        {
            Content = JsonContent.Create(new
            {
                lease = Convert.ToBase64String(lease),
                signature = Convert.ToBase64String(key.SignData(lease, HashAlgorithmName.SHA256))
            })
        };
    }

    [Fact]
    public void WithTheMetadataInForceNothingMayBeUsed()
    {
        Assert.True(NativeLicenseBridge.Required);
        Assert.False(NativeLicenseBridge.CanUse());
        Assert.Throws<InvalidOperationException>(() => NativeLicenseBridge.HardwareId());
    }

    [Fact]
    public async Task OnlyALeaseSignedByTheServersKeyForThisRequestIsAccepted()
    {
        using var server = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Only the server key's public half is given to the client, so a lease signed with the
        // other key must fail to verify.
        var publicKey = server.ExportSubjectPublicKeyInfoPem();
        var endpoint = new Uri("https://license.test/v1/check");
        var later = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();

        var lease = await OnlineLicenseClient.CheckAsync(endpoint, publicKey, "GalbeTor beta", LicenseId, "hw-1",
            handler: new Server(request => Lease(request, server, later)));
        var session = new OnlineLicenseSession();
        session.Accept(lease);
        Assert.True(session.AllowsUse);
        Assert.False(lease.IsDue(DateTimeOffset.UtcNow));
        Assert.False(lease.AllowsUse(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds()));

        // Signed by another key, already expired, or answered with an error: refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => OnlineLicenseClient.CheckAsync(endpoint, publicKey,
            "GalbeTor beta", LicenseId, "hw-1", handler: new Server(request => Lease(request, other, later))));
        // expires_at of 1 is one second after the Unix epoch, long past.
        await Assert.ThrowsAsync<InvalidOperationException>(() => OnlineLicenseClient.CheckAsync(endpoint, publicKey,
            "GalbeTor beta", LicenseId, "hw-1", handler: new Server(request => Lease(request, server, 1))));
        // A 403 comes out as HttpRequestException, not the InvalidOperationException used for bad
        // signatures and expired leases.
        await Assert.ThrowsAsync<HttpRequestException>(() => OnlineLicenseClient.CheckAsync(endpoint, publicKey,
            "GalbeTor beta", LicenseId, "hw-1", handler: new Server(_ => new(HttpStatusCode.Forbidden))));
    }

    [Fact]
    public async Task ActivationRefusalsAndBadCodesAreReported()
    {
        var endpoint = new Uri("https://license.test/v1/activate");
        var refusing = new Server(_ => new(HttpStatusCode.TooManyRequests)
        {
            Content = new StringContent("{\"error\":\"rate_limited\"}", Encoding.UTF8, "application/json")
        });
        // The padded, lower-case code gets as far as the server's 429 answer, whose rate_limited
        // body becomes the message asserted below.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => BetaActivationClient.ActivateAsync(
            " rcad-abcd-efgh-ijklm-nopq ", "hw-1", endpoint, "GalbeTor beta", handler: refusing));
        Assert.Equal("尝试过于频繁，请稍后再试。", refused.Message);
        // This code is refused as an argument error instead of reaching the refusing handler's
        // result.
        await Assert.ThrowsAsync<ArgumentException>(() => BetaActivationClient.ActivateAsync(
            "RCAD-1111-EFGH-IJKLM-NOPQ", "hw-1", endpoint, "GalbeTor beta", handler: refusing));
        Assert.Throws<ArgumentException>(() => ManualBetaLicense.Normalize(" 0000 0000 0000 0000 "));
    }
}
