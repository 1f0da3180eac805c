namespace GalbeTor.UI.Localization;

/// <summary>Message lookup by key; the key is the text.</summary>
internal static class Strings
{
    internal static string Get(string key) => key;
}
