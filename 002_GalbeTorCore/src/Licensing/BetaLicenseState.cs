/*
 * Holds a beta license state and decides whether it permits use; it also maps registration codes
 * to messages and recognizes recovery command names. WithSignedInfo copies licensee details into a
 * new state only when signed JSON matches the expected schema and product. AllowsUse then requires
 * those details together with a protected, registered, non-expired state.
 */
using System.Text.Json;

namespace GalbeTor.Core.Licensing;

public sealed record BetaLicenseState(
    bool Protected,
    int Registration,
    int DaysLeft,
    DateTime? ExpiryDate,
    bool RestartRequired,
    string Message)
{
    public string Licensee { get; init; } = "";

    public string Company { get; init; } = "";

    public string LicenseType { get; init; } = "";

    public int DeviceLimit { get; init; }

    public string LicenseId { get; init; } = "";

    /// <summary>
    /// Any mismatch or parse error returns the current instance unchanged; only a complete, valid
    /// payload yields a copy with the licensee fields set.
    /// </summary>
    public BetaLicenseState WithSignedInfo(
        string holder,
        string company,
        string json,
        string expectedProduct)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            if (root.GetProperty("schemaVersion").GetString() != "BETA"
                || root.GetProperty("product").GetString() != expectedProduct)
                return this;
            string licenseId = root.GetProperty("licenseId").GetString() ?? "";
            int devices = root.GetProperty("deviceLimit").GetInt32();
            // Example: a deviceLimit of 0 or 101, a blank holder, or a 31-character id leaves the
            // state as it was.
            if (string.IsNullOrWhiteSpace(holder)
                || licenseId.Length != 32
                || devices is < 1 or > 100)
                return this;
            return this with
            {
                Licensee = holder,
                Company = company,
                LicenseType = "BETA",
                DeviceLimit = devices,
                LicenseId = licenseId
            };
        }
        catch (Exception ex) when (
            ex is JsonException ||
            ex is KeyNotFoundException ||
            ex is InvalidOperationException ||
            ex is FormatException ||
            ex is OverflowException)
        {
            return this;
        }
    }

    /// <summary>
    /// Expiry is compared by calendar date, so a license expiring today still allows use on that
    /// day. A missing ExpiryDate denies use.
    /// </summary>
    public bool AllowsUse(DateTime localToday)
    {
        if (!Protected
            || LicenseType != "BETA"
            || DeviceLimit <= 0
            || string.IsNullOrWhiteSpace(Licensee)
            || Registration != 1
            || RestartRequired)
            return false;
        return ExpiryDate is { } expiry && expiry.Date >= localToday.Date;
    }

    /// <summary>
    /// The state is unprotected with registration 0, so AllowsUse always returns false for it.
    /// </summary>
    public static BetaLicenseState Unavailable(string message)
        => new(false, 0, -1, default, false, message);
}

public static class BetaLicensePolicy
{
    /// <summary>
    /// Unlisted codes fall through to a message that includes the raw number.
    /// </summary>
    public static string InstallFailureMessage(int registration)
        => registration switch
        {
            8 => "受保护体当前无法运行，请以当前系统用户重新登录后再试。",
            9 => "正式发布版必须内置受保护 native 许可载体。",
            3 or 4 => "许可证数据不是有效的受保护格式，请确认完整复制了邮件中的许可证。",
            5 => "许可证与当前许可体的产品或版本不匹配，请重新下载报名邮件中的安装包。",
            2 => "本机构建无法生成受保护许可载体。",
            1 => "本机缺少必要的系统目录权限。",
            _ => $"受保护许可体返回错误 {registration}。"
        };

    public static bool IsRecoveryCommand(string command)
    {
        // Leading underscores and dots are stripped before matching, so "__.authrefreshlicense" is
        // treated as AUTHREFRESHLICENSE.
        string normalized = command.TrimStart('_', '.').ToUpperInvariant();
        return normalized is "AUTHINSTALLSIGNEDLICENSE"
            or "AUTHREFRESHLICENSE"
            or "AUTHRESTOREPERMITTEDBUILD"
            or "LICENSEMODULE";
    }
}
