namespace App.BlockOverrules;

/// <summary>Message lookup by key; the key is the text.</summary>
internal static class Message
{
    internal static string t(string key, object? args = null) => key;
}
