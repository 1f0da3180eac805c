namespace App.BlockOverrules;

/// <summary>Colour of a stirrup drawn with no colour of its own.</summary>
internal static class StirrupShapeSvg
{
    internal const string ObjectColor = "#C0C0C0";
}
