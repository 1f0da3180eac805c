using System.Drawing;

namespace GalbeTor.UI.Controls;

/// <summary>The background colour the preview panes draw on, read from the host.</summary>
public static class PreviewAppearance
{
    private static Func<Color?>? reader;

    /// <summary>The host's background colour; null leaves the preview's own default.</summary>
    public static Color? Background { get; private set; }

    /// <summary>Sets the reader of the host's colour; null drops it and the colour with it.</summary>
    public static void Configure(Func<Color?>? backgroundReader)
    {
        reader = backgroundReader;
        Background = null;
    }

    public static void RefreshFromHost() => Background = reader?.Invoke();
}
