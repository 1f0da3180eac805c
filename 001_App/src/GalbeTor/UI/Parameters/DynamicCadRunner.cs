using System.Reflection;
using Autodesk.AutoCAD.Runtime;
using GalbeTor.Cad;

namespace GalbeTor.UI.Parameters;

/// <summary>
/// Installs the GalbeTor pull-down menu through the host's automation object, late-bound: one item
/// for each GalbeTor command. A menu bar that already shows the menu is left as it is.
/// </summary>
public static class DynamicCadRunner
{
    private const string MenuName = "GalbeTor";

    public static void Run()
    {
        dynamic application = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
        dynamic menuBar = application.MenuBar;
        for (int i = 0; i < menuBar.Count; i++)
            if (menuBar.Item(i).Name == MenuName) return;
        dynamic menu = application.MenuGroups.Item(0).Menus.Add(MenuName);
        var commands = typeof(GalbeTorCommands).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
            .SelectMany(m => m.GetCustomAttributes<CommandMethodAttribute>())
            .Select(a => a.GlobalName).Distinct().Order(StringComparer.Ordinal);
        // Each macro cancels a running command first, as a menu pick does.
        foreach (var command in commands)
            menu.AddMenuItem(menu.Count, command, "^C^C_" + command + " ");
        menu.InsertInMenuBar(menuBar.Count);
    }
}
