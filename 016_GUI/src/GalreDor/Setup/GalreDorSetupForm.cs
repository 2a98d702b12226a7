/*
 * Opens one setup window for a registered catalog on Rhino's UI thread and reuses it while it
 * stays open. Its client size and position live in static fields, so a window built after a close
 * reopens where the last one was. ShowSetup does nothing until SetupCatalogProvider.Register has
 * supplied a catalog. Log lines from the view go to the Rhino command line.
 */
using System;
using Eto.Forms;
using Eto.Drawing;
using GalreDor.Setup;
using GUI;
namespace GalreDor.Setup
{
    /// <summary>
    /// Host-Window fuer GalreDorSetupView. Behaelt eigene Groesse + Position
    /// als statischen Zustand, damit das erneute Oeffnen am
    /// letzten Ort anknuepft.
    /// </summary>
    public sealed class GalreDorSetupForm : Eto.Forms.Form
    {
        /// <summary>
        /// At most one form exists at a time; the Closed handler resets this to null, so the next
        /// ShowSetup builds a new form.
        /// </summary>
        static GalreDorSetupForm _instance;
        static Eto.Drawing.Size? _lastClientSize;
        static Eto.Drawing.Point? _lastLocation;

        /// <summary>
        /// If no catalog is registered, this returns without showing anything. Later calls reuse
        /// the open window and only pass the id, possibly null, to FocusOn.
        /// </summary>
        public static void ShowSetup(string focusCapabilityId = null)
        {
            Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                if (_instance == null)
                {
                    ISetupCatalog catalog = SetupCatalogProvider.Current;
                    if (catalog == null) return;
                    _instance = new GalreDorSetupForm(catalog);
                }
                _instance.Show();
                _instance.BringToFront();
                _instance.View.FocusOn(focusCapabilityId);
            }));
        }

        public GalreDorSetupView View { get; }

        GalreDorSetupForm(ISetupCatalog catalog)
        {
            View = new GalreDorSetupView(catalog, RhinoSetupHost.Instance);

            Title = "GalreDor Setup";
            Eto.Drawing.Icon icon = EtoIcons.FromPng(GalreDorIcons.BytesFor("GalreDor_Setup"));
            if (icon != null) Icon = icon;
            Owner = EtoHost.ResolveOwner();
            // The first opening gets 1160x640; later ones reuse the size saved on resize or close.
            ClientSize   = _lastClientSize ?? new Size(1160, 640);
            MinimumSize  = new Size(1160, 420);
            // Letzten Ort wiederherstellen, wenn der verfuegbar ist.
            if (_lastLocation.HasValue)
            {
                // A failed location restore is swallowed, so the form still opens at its default
                // position.
                try { Location = _lastLocation.Value; } catch { }
            }
            Resizable  = true;
            Minimizable = !Eto.Forms.Application.Instance.Platform.IsMac;
            Maximizable = true;
            Content = View;
            SizeChanged     += (s, e) => _lastClientSize = ClientSize;
            LocationChanged += (s, e) => _lastLocation   = Location;
            KeyDown         += OnKeyDown;
            // Saves geometry before disposing the view, then clears the singleton so a later
            // ShowSetup builds a new form.
            Closed          += (s, e) =>
            {
                _lastClientSize = ClientSize;
                _lastLocation   = Location;
                View.DetachAndDispose();
                _instance = null;
            };
        }

        void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+R oder F5: Refresh
            if (e.Key == Keys.F5 || (e.Key == Keys.R && (e.Modifiers.HasFlag(Keys.Control) || e.Modifiers.HasFlag(Keys.Application))))
            {
                View.BeginDetect();
                e.Handled = true;
                return;
            }
            // Escape: Fenster schliessen (nur wenn keine Jobs laufen)
            if (e.Key == Keys.Escape && !View.HasRunningJobs)
            {
                Close();
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Loggt nach Rhino-Command-Line.
    /// </summary>
    public sealed class RhinoSetupHost : ISetupHost
    {
        public static readonly RhinoSetupHost Instance = new RhinoSetupHost();
        public void Log(string line)
        {
            // Any exception from writing is swallowed, so Log never throws to the view.
            try { Rhino.RhinoApp.WriteLine(line); } catch { }
        }
    }

    /// <summary>
    /// Globaler Singleton-Zugriff auf den Setup-Katalog.
    /// </summary>
    public static class SetupCatalogProvider
    {
        static ISetupCatalog _current;
        public static ISetupCatalog Current => _current;
        /// <summary>
        /// Each call replaces the previous catalog; registering null makes ShowSetup do nothing
        /// again.
        /// </summary>
        public static void Register(ISetupCatalog catalog) => _current = catalog;
    }
}
