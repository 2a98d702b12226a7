using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;

namespace GUI;

/// <summary>
/// Disposes a drop-down menu once it has closed. The disposal is posted to the
/// UI context captured at attach time, or invoked on the menu itself when there
/// is none, so it runs after the close has finished.
/// </summary>
public static class CanvasMenu
{
    /// <summary>
    /// Returns the same menu so the call can be chained where the menu is built.
    /// </summary>
    public static T DisposeOnClose<T>(this T menu)
        where T : ToolStripDropDown
    {
        // Captured now, while on the UI thread, because the Closed handler may run without a
        // current context.
        var uiContext = SynchronizationContext.Current;

        menu.Closed += (_, _) =>
        {
            if (uiContext is not null)
            {
                // Posting defers disposal until the Closed event has returned, so the menu is
                // never torn down mid-event.
                uiContext.Post(static state => ((Component)state!).Dispose(), menu);
            }
            else
            {
                ((Control)menu).BeginInvoke(new MethodInvoker(menu.Dispose));
            }
        };

        return menu;
    }
}
