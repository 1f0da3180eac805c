/*
 * Exchanges an activation code and hardware identifier for a license reply from an HTTPS
 * activation service. The method first checks the endpoint and code format, then posts a JSON body
 * and reads at most 64 KiB of the response under a 20-second limit. A failure status is turned
 * into a user-facing message taken from the body's "error" field. A success body is deserialized
 * into BetaActivationReply and accepted only if every field passes validation.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GalbeTor.Core.Licensing;

/// <summary>
/// Deserialized with web defaults, so JSON keys such as "licenseId" bind to these parameters
/// without regard to case.
/// </summary>
public sealed record BetaActivationReply(
    string Product,
    string LicenseId,
    string ExpiresAt,
    string NativeKey,
    bool RestartRequired);

public static class BetaActivationClient
{
    public static async Task<BetaActivationReply> ActivateAsync(
        string code,
        string hardwareId,
        Uri endpoint,
        string product,
        CancellationToken cancellation = default,
        HttpMessageHandler? handler = null)
    {
        // Only a bare HTTPS address is accepted: user info, a query or a fragment in the URI
        // rejects it before any network call.
        if (endpoint.Scheme != Uri.UriSchemeHttps
            || endpoint.UserInfo.Length != 0
            || endpoint.Fragment.Length != 0
            || endpoint.Query.Length != 0)
            throw new ArgumentException("激活服务必须使用 HTTPS 且不得携带候选码。");

        // The linked source cancels after 20 seconds or when the caller cancels. Reassigning the
        // token makes every later await observe both.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        cancellation = timeout.Token;

        // Trimming and upper-casing let " rcad-abcd-…" match. The pattern requires RCAD followed
        // by groups of 4, 4, 5 and 4 characters from A–Z and 2–7.
        code = code.Trim().ToUpperInvariant();
        if (!Regex.IsMatch(code, @"^RCAD-[A-Z2-7]{4}-[A-Z2-7]{4}-[A-Z2-7]{5}-[A-Z2-7]{4}$"))
            throw new ArgumentException("候选码格式无效。");

        // Redirects are disabled only on the default handler; a handler passed in is used exactly
        // as given.
        using var client = new HttpClient(handler ?? new HttpClientHandler
        {
            AllowAutoRedirect = false
        })
        { Timeout = TimeSpan.FromSeconds(20) };

        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = JsonContent.Create(new { code, hardwareId, product })
        };
        using HttpResponseMessage response = await client
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation)
            .ConfigureAwait(false);

        // A declared Content-Length over 65536 fails early. A missing length counts as 0, leaving
        // the loop below to enforce the cap.
        if ((response.Content.Headers.ContentLength ?? 0) > 64 * 1024)
            throw new InvalidOperationException("激活响应过大。");
        using Stream input = await response.Content
            .ReadAsStreamAsync(cancellation)
            .ConfigureAwait(false);
        using var output = new MemoryStream();
        var buffer = new byte[4096];
        int read;
        while ((read = await input.ReadAsync(buffer, cancellation).ConfigureAwait(false)) > 0)
        {
            // The cap is checked before each chunk is written, so the buffered body never exceeds
            // 65536 bytes.
            if (output.Length + read > 64 * 1024)
                throw new InvalidOperationException("激活响应过大。");
            await output.WriteAsync(buffer.AsMemory(0, read), cancellation).ConfigureAwait(false);
        }

        // The body is already buffered at this point, so an error response can still be parsed for
        // its "error" code.
        if (!response.IsSuccessStatusCode)
        {
            string failure = "激活服务拒绝了请求。";
            try
            {
                using JsonDocument document = JsonDocument.Parse(output.ToArray());
                failure = document.RootElement.GetProperty("error").GetString() ?? failure;
            }
            catch (JsonException)
            {
            }
            catch (KeyNotFoundException)
            {
            }
            // Known error codes get specific messages; anything else, including an unparsable
            // body, gets the generic retry message.
            string message = failure switch
            {
                "internal_protection_error" => "安装器内部保护校验失败，请重新下载正式安装包。",
                "invalid_request" => "激活请求无效，请检查候选码后重试。",
                "file_integrity_mismatch" => "本地研究安装器副本已变化，请重新下载官方安装包。",
                "rate_limited" => "尝试过于频繁，请稍后再试。",
                "activation_not_found_or_locked" => "候选码无效、尚未被 QQ 邮箱授权，或已被锁定。",
                _ => "激活失败，请稍后重试。"
            };
            throw new InvalidOperationException(message);
        }

        BetaActivationReply reply = JsonSerializer.Deserialize<BetaActivationReply>(
            output.ToArray(),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidOperationException("激活响应无效。");
        // The reply must name the requested product, carry a 32-character license id and a
        // parseable expiry still in the future, include a non-blank native key and set
        // RestartRequired.
        if (reply.Product != product
            || reply.LicenseId is not { Length: 32 }
            || !DateTimeOffset.TryParse(reply.ExpiresAt, out DateTimeOffset expires)
            || expires <= DateTimeOffset.UtcNow
            || string.IsNullOrWhiteSpace(reply.NativeKey)
            || !reply.RestartRequired)
            throw new InvalidOperationException("激活响应不完整。");
        return reply;
    }
}
