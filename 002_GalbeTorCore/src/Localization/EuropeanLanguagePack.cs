namespace GalbeTor.Core.Localization;

/// <summary>Texts shared by the European languages, by key; a key without a text is its own text.</summary>
public static class EuropeanLanguagePack
{
    private static readonly Dictionary<string, string> Texts = new(StringComparer.Ordinal)
    {
        ["annotation_text.default_font"] = "Arial",
    };

    public static string Text(string key) => Texts.TryGetValue(key, out var text) ? text : key;
}
