/*
 * Shows a modal Eto dialog asking the user to accept an engine's licence before installing it, and
 * returns true to proceed or false on cancel. The dialog shows the licence name, the terms, a link
 * to the terms URL, any required attribution and one checkbox per assertion. Install is enabled
 * only once every box is checked. Accepting records the acknowledgement through
 * LicenseAcknowledgementStore and, if that fails, warns but still closes with true. A null licence
 * skips the dialog and returns true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace GalreDor.Setup;

internal static class LicenseAcknowledgementDialog
{
    public static bool Ask(Control parent, EngineLicense license)
    {
        if (license is null)
        {
            return true;
        }

        // A height of -1 lets Eto size the dialog to its content at the fixed width of 520.
        var dialog = new Dialog<bool>
        {
            Title = $"{license.EngineName} licence",
            ClientSize = new Size(520, -1),
            Padding = new Padding(16),
            Resizable = false,
        };

        var title = new Label { Text = $"{license.EngineName} is licensed under {license.LicenseName}.", Font = SystemFonts.Bold(), Wrap = WrapMode.Word };
        var terms = new Label { Text = license.Terms, Wrap = WrapMode.Word };
        var link = new LinkButton { Text = license.TermsUrl };
        // The link goes through OpenUrl, which swallows any failure to launch.
        link.Click += (_, _) => OpenUrl(license.TermsUrl);

        var boxes = new List<CheckBox>();
        // One box per assertion, in the order the licence lists them, all starting unchecked.
        foreach (var assertion in license.Assertions)
        {
            boxes.Add(new CheckBox { Text = assertion, Checked = false });
        }

        // Install stays off until the user has checked every assertion.
        var confirm = new Button { Text = "Install", Enabled = false };
        var abort = new Button { Text = "Cancel" };

        foreach (var box in boxes)
        {
            // Re-evaluated on every toggle, so unchecking any box disables Install again; Checked
            // is nullable, hence the comparison with true.
            box.CheckedChanged += (_, _) => confirm.Enabled = boxes.All(b => b.Checked == true);
        }

        confirm.Click += (_, _) =>
        {
            // Checks the boxes again in the click handler itself rather than relying only on the
            // button's enabled state.
            if (!boxes.All(b => b.Checked == true))
            {
                return;
            }

            // A null or empty path returned by the store means the acknowledgement was not saved.
            var stored = LicenseAcknowledgementStore.AcknowledgeForUser(license);
            if (string.IsNullOrEmpty(stored))
            {
                // Not remembered is not fatal: the worst case is being asked again next time.
                MessageBox.Show(
                    dialog,
                    $"Your acceptance could not be recorded (tried {LicenseAcknowledgementStore.UserFilePath}), so you will be asked again next time. The install will continue.",
                    "Could not save acknowledgement",
                    MessageBoxType.Warning);
            }

            dialog.Close(true);
        };

        abort.Click += (_, _) => dialog.Close(false);

        var content = new StackLayout
        {
            Orientation = Orientation.Vertical,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Spacing = 10,
            Items = { title, terms, link },
        };

        // Attribution carries its own obligation, so it is shown too.
        if (!string.IsNullOrEmpty(license.Attribution))
        {
            content.Items.Add(new Label { Text = $"Attribution required when publishing results: {license.Attribution}", Wrap = WrapMode.Word });
        }

        foreach (var box in boxes)
        {
            content.Items.Add(box);
        }

        content.Items.Add(new StackLayout
        {
            Orientation = Orientation.Horizontal,
            HorizontalContentAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Items = { null!, abort, confirm },
        });

        dialog.Content = content;
        // Enter triggers Install and Escape triggers Cancel, each through the same click handlers.
        dialog.DefaultButton = confirm;
        dialog.AbortButton = abort;

        return dialog.ShowModal(parent);
    }

    private static void OpenUrl(string url)
    {
        // Best effort: if no browser can open, the text above still carries the terms.
        try
        {
            // UseShellExecute hands the URL to the system's default handler instead of starting it
            // as an executable.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (System.Exception)
        {
        }
    }
}
