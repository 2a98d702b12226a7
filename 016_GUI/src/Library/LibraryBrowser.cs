using System;

namespace GUI.Library
{
    /// <summary>
    /// Single entry point components call: attaches the browse dialog to one library
    /// dropdown.
    /// </summary>
    public static class LibraryBrowser
    {
        public static void Attach(GH_BeautifulComponent component, GH_DropdownParam dropdown, ILibraryCatalog catalog)
        {
            // A null dropdown or catalogue leaves the dropdown unchanged, with no browse action
            // added.
            if (dropdown is null || catalog is null) return;

            // The catalogue is captured now, so later changes to which catalogue applies are not
            // seen.
            dropdown.Browse = current => LibraryBrowserDialog.Browse(catalog, current);
        }

        /// <summary>
        /// Deferred catalog, resolved each time the browser opens.
        /// </summary>
        public static void Attach(GH_BeautifulComponent component, GH_DropdownParam dropdown, Func<ILibraryCatalog> catalog)
        {
            if (dropdown is null || catalog is null) return;

            // The factory runs on every open, so the dialog shows the catalogue current at that
            // moment.
            dropdown.Browse = current => LibraryBrowserDialog.Browse(catalog(), current);
        }
    }
}
