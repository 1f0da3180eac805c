// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
// The ribbon types are here only so that the plug-in compiles: there is no ribbon.
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows;

/// <summary>
/// Code that waits for the ribbon never gets one here, because Ribbon stays null. In AutoCAD it is
/// null only until the ribbon has been created.
/// </summary>
public static class ComponentManager
{
    /// <summary>Always null: there is no ribbon here.</summary>
    public static RibbonControl? Ribbon => null;
}

public sealed class RibbonControl
{
    public Collection<RibbonTab> Tabs { get; } = new();
}

public sealed class RibbonTab
{
    public string? Title { get; set; }
    public string? Id { get; set; }
    public bool IsActive { get; set; }
    public Collection<RibbonPanel> Panels { get; } = new();
}

public sealed class RibbonPanel
{
    public RibbonPanelSource? Source { get; set; }
}

public sealed class RibbonPanelSource
{
    public string? Title { get; set; }
    public Collection<RibbonItem> Items { get; } = new();
}

public class RibbonItem
{
}

public sealed class RibbonButton : RibbonItem
{
    public string? Text { get; set; }
    public bool ShowText { get; set; }
    public bool ShowImage { get; set; }
    public object? ToolTip { get; set; }
    public double Width { get; set; }
    public double MinWidth { get; set; }
    public double Height { get; set; }
    public double MinHeight { get; set; }
    public ImageSource? Image { get; set; }
    public ImageSource? LargeImage { get; set; }
    public RibbonItemSize Size { get; set; }
    public bool IsEnabled { get; set; }
    public ICommand? CommandHandler { get; set; }
    public object? CommandParameter { get; set; }
}

public sealed class RibbonSeparator : RibbonItem
{
}

public sealed class RibbonRowBreak : RibbonItem
{
}

public sealed class RibbonRowPanel : RibbonItem
{
    public Collection<RibbonItem> Items { get; } = new();
}

public sealed class RibbonToolTip
{
    public string? Title { get; set; }
    public object? Content { get; set; }
    public string? Command { get; set; }
}

public enum RibbonItemSize
{
    Standard,
    Large,
}
