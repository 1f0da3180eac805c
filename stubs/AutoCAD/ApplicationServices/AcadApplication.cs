// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
namespace Autodesk.AutoCAD.ApplicationServices;

/// <summary>
/// The host's automation object as the plug-in reaches it late-bound: one menu group, whose pop-up
/// menus show once inserted in the menu bar.
/// </summary>
public sealed class AcadApplication
{
    internal AcadApplication() => MenuGroups = new AcadMenuGroups(MenuBar);

    public AcadMenuBar MenuBar { get; } = new();

    public AcadMenuGroups MenuGroups { get; }
}

public sealed class AcadMenuGroups
{
    private readonly AcadMenuGroup _group;

    internal AcadMenuGroups(AcadMenuBar bar) => _group = new AcadMenuGroup(bar);

    public AcadMenuGroup Item(int index) => index == 0 ? _group : throw new ArgumentOutOfRangeException(nameof(index));
}

public sealed class AcadMenuGroup
{
    internal AcadMenuGroup(AcadMenuBar bar) => Menus = new AcadPopupMenus(bar);

    public AcadPopupMenus Menus { get; }
}

public sealed class AcadPopupMenus
{
    private readonly AcadMenuBar _bar;
    private readonly List<AcadPopupMenu> _menus = new();

    internal AcadPopupMenus(AcadMenuBar bar) => _bar = bar;

    public AcadPopupMenu Add(string menuName)
    {
        var menu = new AcadPopupMenu(menuName, _bar);
        _menus.Add(menu);
        return menu;
    }
}

/// <summary>A pop-up menu: its items, each a label and the macro it sends.</summary>
public sealed class AcadPopupMenu
{
    private readonly AcadMenuBar _bar;

    internal AcadPopupMenu(string name, AcadMenuBar bar)
    {
        Name = name;
        _bar = bar;
    }

    public string Name { get; }

    public List<(string Label, string Macro)> Items { get; } = new();

    public int Count => Items.Count;

    public void AddMenuItem(int index, string label, string macro) => Items.Insert(index, (label, macro));

    public void InsertInMenuBar(int index) => _bar.Menus.Insert(index, this);
}

public sealed class AcadMenuBar
{
    internal List<AcadPopupMenu> Menus { get; } = new();

    public int Count => Menus.Count;

    public AcadPopupMenu Item(int index) => Menus[index];
}
