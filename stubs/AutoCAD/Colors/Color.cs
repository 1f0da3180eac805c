// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
namespace Autodesk.AutoCAD.Colors;

public enum ColorMethod
{
    ByLayer,
    ByBlock,
    ByColor,
    ByAci,
}

public sealed class Color : IDisposable
{
    private Color(ColorMethod method, short index, byte red, byte green, byte blue)
    {
        ColorMethod = method;
        ColorIndex = index;
        Red = red;
        Green = green;
        Blue = blue;
    }

    public ColorMethod ColorMethod { get; }

    public short ColorIndex { get; }

    private byte Red { get; }

    private byte Green { get; }

    private byte Blue { get; }

    /// <summary>
    /// The colour as a system colour: RGB as given; index colours 1-7 as the named red, yellow,
    /// green, cyan, blue, magenta and white, other indices a grey of that level; by layer or block black.
    /// </summary>
    public System.Drawing.Color ColorValue => ColorMethod switch
    {
        ColorMethod.ByColor => System.Drawing.Color.FromArgb(Red, Green, Blue),
        ColorMethod.ByAci => ColorIndex switch
        {
            1 => System.Drawing.Color.FromArgb(255, 0, 0),
            2 => System.Drawing.Color.FromArgb(255, 255, 0),
            3 => System.Drawing.Color.FromArgb(0, 255, 0),
            4 => System.Drawing.Color.FromArgb(0, 255, 255),
            5 => System.Drawing.Color.FromArgb(0, 0, 255),
            6 => System.Drawing.Color.FromArgb(255, 0, 255),
            7 => System.Drawing.Color.FromArgb(255, 255, 255),
            _ => System.Drawing.Color.FromArgb(ColorIndex & 255, ColorIndex & 255, ColorIndex & 255),
        },
        _ => System.Drawing.Color.FromArgb(0, 0, 0),
    };

    /// <summary>Index 0 is by block and 256 by layer, as the entities' ColorIndex reads them.</summary>
    public static Color FromColorIndex(ColorMethod method, short index) => new(method, index, 0, 0, 0);

    public static Color FromRgb(byte red, byte green, byte blue) => new(ColorMethod.ByColor, 0, red, green, blue);

    public override bool Equals(object? obj) => obj is Color c && c.ColorMethod == ColorMethod && c.ColorIndex == ColorIndex && c.Red == Red && c.Green == Green && c.Blue == Blue;

    public override int GetHashCode() => HashCode.Combine(ColorMethod, ColorIndex, Red, Green, Blue);

    public void Dispose()
    {
    }
}
