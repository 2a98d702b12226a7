using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Grasshopper.Kernel;

namespace GrasshopperHost;

/// <summary>An object's context menu, built as the canvas builds it, and clicks on its items.</summary>
public static class Menus
{
    /// <summary>
    /// A drop-down menu to fill. Where a Windows Forms control cannot be made (Linux: Mono's
    /// controls need a display), the menu is an unconstructed one that only keeps its items, so
    /// items can still be added and clicked.
    /// </summary>
    public static ToolStripDropDown NewMenu()
    {
        try
        {
            return new ToolStripDropDown();
        }
        catch (Exception ex) when (ex is TypeInitializationException || ex is PlatformNotSupportedException || ex is DllNotFoundException || ex is ArgumentException)
        {
            var menu = (ToolStripDropDown)RuntimeHelpers.GetUninitializedObject(typeof(ToolStripDropDown));
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var items = (ToolStripItemCollection)Activator.CreateInstance(typeof(ToolStripItemCollection), flags, null, new object[] { menu, Array.Empty<ToolStripItem>() }, null)!;
            // With no owner the collection only keeps its items (no layout, which needs a display).
            typeof(ToolStripItemCollection).GetField("owner", flags)?.SetValue(items, null);
            typeof(ToolStrip).GetField("items", flags)!.SetValue(menu, items);
            return menu;
        }
    }

    /// <summary>The object's context menu.</summary>
    public static ToolStripDropDown Of(IGH_DocumentObject obj)
    {
        var menu = NewMenu();
        obj.AppendMenuItems(menu);
        return menu;
    }

    /// <summary>The texts of the menu's items (separators left out).</summary>
    public static List<string> Texts(ToolStripDropDown menu) =>
        menu.Items.Cast<ToolStripItem>().Where(i => i is not ToolStripSeparator).Select(i => Clean(i.Text)).ToList();

    static string Clean(string text) => (text ?? "").Replace("&", "").Trim().TrimEnd('…').TrimEnd('.').Trim();

    /// <summary>Clicks the item whose text is given (case and a trailing ellipsis aside); false when there is none.</summary>
    public static bool Click(IGH_DocumentObject obj, string itemText)
    {
        var menu = Of(obj);
        var item = menu.Items.Cast<ToolStripItem>()
            .FirstOrDefault(i => string.Equals(Clean(i.Text), Clean(itemText), StringComparison.OrdinalIgnoreCase));
        if (item == null) return false;
        item.PerformClick();
        return true;
    }

    /// <summary>Clicks the component's own button (a component that offers ClickButton()); false when it has none.</summary>
    public static bool ClickButton(IGH_DocumentObject obj)
    {
        var method = obj.GetType().GetMethod("ClickButton", BindingFlags.Instance | BindingFlags.Public, Type.EmptyTypes);
        return method != null && method.Invoke(obj, null) is true;
    }
}
