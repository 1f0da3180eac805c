/*
 * Asks the license server for a lease and verifies it. CheckAsync posts the product, license id,
 * hardware fingerprint and a fresh random nonce as JSON. It reads at most 16 KiB of the response
 * under an 8-second limit. It then passes the text to OnlineLicenseLease.Verify along with the
 * same inputs, the nonce and the current UTC time.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GalbeTor.Core.Licensing;

public static class OnlineLicenseClient
{
    public static async Task<OnlineLicenseLease> CheckAsync(
        Uri endpoint, string publicKey, string product, string licenseId,
        string hardware, CancellationToken token = default,
        HttpMessageHandler? handler = null)
    {
        // Accepts only an HTTPS URL without user info, query or fragment, so all request data
        // travels in the JSON body.
        if (endpoint.Scheme != Uri.UriSchemeHttps || endpoint.UserInfo.Length != 0 ||
            endpoint.Query.Length != 0 || endpoint.Fragment.Length != 0)
            throw new ArgumentException("The verification endpoint must be a plain HTTPS URL.");
        // 16 random bytes give a 32-character lowercase hex nonce.
        string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        // The default handler does not follow redirects; a supplied handler is left undisposed
        // when the client is disposed.
        using var client = handler is null
            ? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            : new HttpClient(handler, false);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The linked source cancels on the caller's token or after 8 seconds, whichever comes
        // first, and covers the send and every read.
        timeout.CancelAfter(TimeSpan.FromSeconds(8));
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = JsonContent.Create(new { product, license_id = licenseId, hardware, nonce })
        };
        using HttpResponseMessage response = await client.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException("The license server rejected the request.");
        // A declared length over 16384 bytes fails early; the loop below enforces the same cap
        // when the length is missing or too small.
        if (response.Content.Headers.ContentLength is > 16 * 1024)
            throw new InvalidOperationException("The license response is too large.");
        using Stream stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
        using var memory = new MemoryStream();
        var buffer = new byte[2048];
        int count;
        while ((count = await stream.ReadAsync(buffer, timeout.Token).ConfigureAwait(false)) > 0)
        {
            // For example, 15000 buffered bytes plus a 2048-byte read make 17048, which is over
            // the cap, so it throws before writing.
            if (memory.Length + count > 16 * 1024)
                throw new InvalidOperationException("The license response is too large.");
            memory.Write(buffer, 0, count);
        }
        return OnlineLicenseLease.Verify(
            Encoding.UTF8.GetString(memory.ToArray()), publicKey, product, licenseId,
            hardware, DateTimeOffset.UtcNow, nonce);
    }
}
