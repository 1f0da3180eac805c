using System.Reflection;

namespace GalbeTor.Core.Licensing;

/// <summary>
/// The online half of the licence: required when the assembly carries the server's public key
/// (metadata BetaLicense.PublicKey, PEM). Use then also needs a lease for this licence and machine
/// that the server at NativeLicenseBridge.Endpoint signed, renewed as the session asks.
/// </summary>
public static class OnlineLicenseGate
{
    private static readonly object Gate = new();
    private static readonly OnlineLicenseSession Session = new();
    private static (string LicenseId, string Hardware) checkedFor;

    private static string PublicKey =>
        typeof(OnlineLicenseGate).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "BetaLicense.PublicKey")?.Value ?? string.Empty;

    public static bool Required => PublicKey.Length > 0;

    /// <summary>Plain text of the last online check, for the licence message.</summary>
    public static string Status { get; private set; } = "The online license has not been checked yet.";

    public static bool AllowsUse(BetaLicenseState state, string hardware)
    {
        lock (Gate)
        {
            // A lease holds for one licence on one machine; another pair starts a new session.
            if (checkedFor != (state.LicenseId, hardware))
            {
                Session.Reset();
                checkedFor = (state.LicenseId, hardware);
            }
            if (Session.NeedsCheck)
            {
                try
                {
                    Session.Accept(OnlineLicenseClient.CheckAsync(NativeLicenseBridge.Endpoint, PublicKey,
                        NativeLicenseBridge.Product, state.LicenseId, hardware).GetAwaiter().GetResult());
                    Status = "The online license is confirmed.";
                }
                catch (Exception exception) when (exception is HttpRequestException or
                    OperationCanceledException or InvalidOperationException or ArgumentException)
                {
                    Session.Fail();
                    Status = "The online license could not be confirmed: " + exception.Message;
                }
            }
            return Session.AllowsUse;
        }
    }
}
