namespace GalbeTor.Core;

/// <summary>Texts of the bar edits, by dotted key; a pair of texts gives its English one.</summary>
public static class GalbeTorText
{
    public static string Get(string key) => key;

    public static string Tr(string local, string english) => english;
}
