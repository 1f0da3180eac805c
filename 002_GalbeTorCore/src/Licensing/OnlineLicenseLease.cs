using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GalbeTor.Core.Licensing;

/// <summary>
/// A lease the licence server signs for one licence on one machine. The server answers
/// {"lease": base64 of the lease JSON, "signature": base64 ECDSA P-256 SHA-256 signature of those
/// bytes}; the lease JSON holds product, license_id, hardware, nonce, issued_at and expires_at
/// (Unix seconds). The public key is PEM.
/// </summary>
public sealed class OnlineLicenseLease
{
    private readonly long issuedAt;
    private readonly long expiresAt;

    private OnlineLicenseLease(long issuedAt, long expiresAt)
    {
        this.issuedAt = issuedAt;
        this.expiresAt = expiresAt;
    }

    /// <summary>
    /// Accepts the lease only when its signature checks against the public key, it names this
    /// product, licence, machine and request nonce, and it has not expired; otherwise throws.
    /// </summary>
    public static OnlineLicenseLease Verify(string body, string publicKey, string product, string licenseId,
        string hardware, DateTimeOffset now, string nonce)
    {
        long issued = 0, expires = 0;
        bool valid;
        try
        {
            using JsonDocument answer = JsonDocument.Parse(body);
            byte[] lease = Convert.FromBase64String(answer.RootElement.GetProperty("lease").GetString()!);
            byte[] signature = Convert.FromBase64String(answer.RootElement.GetProperty("signature").GetString()!);
            using var key = ECDsa.Create();
            key.ImportFromPem(publicKey);
            // The content is read only after the signature has checked out.
            valid = key.VerifyData(lease, signature, HashAlgorithmName.SHA256);
            if (valid)
            {
                using JsonDocument document = JsonDocument.Parse(Encoding.UTF8.GetString(lease));
                JsonElement root = document.RootElement;
                issued = root.GetProperty("issued_at").GetInt64();
                expires = root.GetProperty("expires_at").GetInt64();
                valid = root.GetProperty("product").GetString() == product &&
                    root.GetProperty("license_id").GetString() == licenseId &&
                    root.GetProperty("hardware").GetString() == hardware &&
                    root.GetProperty("nonce").GetString() == nonce &&
                    issued <= expires && expires > now.ToUnixTimeSeconds();
            }
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or
            FormatException or ArgumentException or CryptographicException or InvalidOperationException)
        {
            valid = false;
        }

        if (!valid) throw new InvalidOperationException("The license lease is invalid.");
        return new OnlineLicenseLease(issued, expires);
    }

    /// <summary>
    /// In force until it expires, as long as the clock has not gone back below the last time seen.
    /// </summary>
    public bool AllowsUse(DateTimeOffset now, long lastSeen) =>
        now.ToUnixTimeSeconds() >= lastSeen && now.ToUnixTimeSeconds() < expiresAt;

    /// <summary>A new lease is due once half of this one's term has passed.</summary>
    public bool IsDue(DateTimeOffset now) =>
        now.ToUnixTimeSeconds() >= issuedAt + (expiresAt - issuedAt) / 2;
}
