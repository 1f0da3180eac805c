namespace GalbeTor.Core.Detailing;

// Defaults and names of drawing styles.

/// <summary>Anchor symbols of a mark leader, as BarMarkStyle names them ("filled", "open", "tick", "dot"); an open leader end has no symbol.</summary>
public static class OverallDimensionStyle
{
    public const string AnchorNone = "open", AnchorDot = "dot", AnchorArrow = "filled", AnchorSlash = "tick";
}

public static class AnchorSymbolOption
{
    public const string None = OverallDimensionStyle.AnchorNone;
}

public static class AnnotationDefaults
{
    public static class Linetype
    {
        public const string Name = "DASHED";
    }
}

public static class AnnotationStyle
{
    public const double DefaultHeightMm = 2.5;
    public const string DefaultColor = "#111111", DefaultGuideColor = "#808080";
}

public static class AnnotationViewStyle
{
    public const string ColorPattern = DrawingPresentationOptions.ColorPattern;
}

public static class ReportColor
{
    public const string Pattern = DrawingPresentationOptions.ColorPattern;
}

public static class SlabRebarRenderer
{
    public const string DefaultDirection2Color = "#0000FF";
}

public static class WorkDrawingLayers
{
    public const string EmbedColor = "#808080";
}
