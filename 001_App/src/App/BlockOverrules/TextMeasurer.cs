namespace App.BlockOverrules;

/// <summary>How schedule text is measured; a change here makes every schedule block rebuild.</summary>
internal static class TextMeasurer
{
    internal const string Fingerprint = "text-measure-1";
}
