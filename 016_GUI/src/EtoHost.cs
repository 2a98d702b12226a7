using Rhino;
using Rhino.UI;
using Eto.Forms;

namespace GUI;

/// <summary>
/// The Rhino window to use as the parent for modal Eto dialogs, or null when
/// there is no Rhino host (headless use).
/// </summary>
public static class EtoHost
{
    public static Window? ResolveOwner()
    {
        // Any failure from the Rhino API counts as having no host and yields null.
        try
        {
            var main = RhinoEtoApp.MainWindow;

            // The main window wins. The active document's window is only the fallback.
            if (main is not null)
            {
                return main;
            }

            return RhinoDoc.ActiveDoc is { } activeDoc
                ? RhinoEtoApp.MainWindowForDocument(activeDoc)
                : null;
        }
        catch (System.Exception)
        {
            return null;
        }
    }
}
