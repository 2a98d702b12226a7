using Eto.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using System;
using System.IO;
using System.Windows.Forms;
using ToolStripMenuItemES = System.Windows.Forms.ToolStripMenuItem;
using ToolStripItemWin = System.Windows.Forms.ToolStripItem;
using ToolStripWin = System.Windows.Forms.ToolStrip;
using ToolStripDropDownWin = System.Windows.Forms.ToolStripDropDown;

namespace EvvaNor {
    /// <summary>
    /// Shared right-click menu items for case-related actions, kept consistent
    /// across the components that use them.
    /// </summary>
    internal static class CaseMenuHelper {
        /// <summary>
        /// Appends an "Open Case Directory" item that opens the current case
        /// directory in the OS file explorer.
        /// </summary>
        /// <param name="menu">Menu to append to.</param>
        /// <param name="owner">Component owning the menu — used for runtime
        /// messages when the directory cannot be opened.</param>
        /// <param name="getDir">Returns the current case directory path.</param>
        internal static void AppendOpenDirectory(ToolStripDropDownWin menu, GH_ActiveObject owner, Func<string> getDir) {
            // Built on each click rather than once, so the path from getDir is read at click time
            // and reflects the current case.
            var item = new ToolStripMenuItemES("📂 Open Case Directory", null, (sender, e) => {
                string dir = getDir();
                // An empty path or a folder not yet written gives a warning instead of letting the
                // shell fail with a less clear error.
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) {
                    owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Case directory does not exist yet.");
                    return;
                }
                try {
                    // UseShellExecute is needed on .NET 8 so a directory path is handed to the OS
                    // shell and opens in the file explorer instead of being started as an
                    // executable.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dir) { UseShellExecute = true });
                }
                catch (Exception ex) {
                    owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not open folder: " + ex.Message);
                }
            }) {
                ToolTipText = "Open the current case directory in the file explorer."
            };
            menu.Items.Add(item);
        }

        /// <summary>
        /// Appends a "Copy Case Path" item that copies the full case directory
        /// path to the clipboard.
        /// </summary>
        /// <param name="menu">Menu to append to.</param>
        /// <param name="owner">Component owning the menu — used for runtime
        /// messages when the path cannot be copied.</param>
        /// <param name="getPath">Returns the current case directory path.</param>
        /// <param name="onCopied">Optional callback invoked after a successful
        /// copy.</param>
        internal static void AppendCopyPath(ToolStripDropDownWin menu, GH_ActiveObject owner, Func<string> getPath, Action onCopied) {
            var item = new ToolStripMenuItemES("📋 Copy Case Path", null, (sender, e) => {
                string path = getPath();
                // Only emptiness is checked here; the path is copied even if the folder does not
                // exist yet.
                if (string.IsNullOrEmpty(path)) {
                    owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Case directory path is not available.");
                    return;
                }
                // Use Eto's cross-platform clipboard.
                Eto.Forms.Clipboard.Instance.Text = path;
                // Runs only after the clipboard was set; an early return for an empty path skips
                // it.
                onCopied?.Invoke();
            }) {
                ToolTipText = "Copy the full path of the case directory to the clipboard."
            };
            menu.Items.Add(item);
        }
    }
}
