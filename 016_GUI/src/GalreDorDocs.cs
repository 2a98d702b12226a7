using System;

namespace GUI
{
    // Links into the published documentation site.
    public static class GalreDorDocs
    {
        /// <summary>
        /// SearchUrl spells out this same base itself, so the two change together. A null query
        /// gives an empty search term.
        /// </summary>
        public const string BaseUrl = "https://docs.simulation.example/";

        // The site's search page for a phrase, used as a presentation link.
        public static string SearchUrl(string query) =>
            "https://docs.simulation.example/?q=" + Uri.EscapeDataString(query ?? string.Empty);
    }
}
