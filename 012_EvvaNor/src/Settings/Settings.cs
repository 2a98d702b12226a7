using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml.XPath;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace EvvaNor.Settings
{    
    /// <summary>
    /// Provides static access to the assembly metadata and the folder layout of the plug-in.
    /// </summary>
    public static class UMFNaming
    {
        /// <summary>Gets the display title of the loaded UMF.</summary>
        public static string Title => GetAttribute<AssemblyTitleAttribute>()?.Title ?? string.Empty;

        /// <summary>Gets the company that compiled UMF's dll.</summary>
        public static string Company => GetAttribute<AssemblyCompanyAttribute>()?.Company ?? string.Empty;

        /// <summary>Gets the full description of the loaded UMF.</summary>
        public static string Description => GetAttribute<AssemblyDescriptionAttribute>()?.Description ?? string.Empty;

        /// <summary>Gets the version string of the loaded UMF.</summary>
        public static string Version => Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty;

        /// <summary>Gets the first custom keyword defined in the assembly metadata.</summary>
        public static string Keyword1 => GetAssemblyMetadata("Keyword1");

        /// <summary>Gets the second custom keyword defined in the assembly metadata.</summary>
        public static string Keyword2 => GetAssemblyMetadata("Keyword2");

        /// <summary>Gets the third custom keyword defined in the assembly metadata.</summary>
        public static string Keyword3 => GetAssemblyMetadata("Keyword3");

        /// <summary>Gets the path or name of the icon associated with the library.</summary>
        public static string Icon => GetAssemblyMetadata("icon");
        
        /// <summary>Gets the URL to the UMF package host repository (e.g., GitHub).</summary>
        public static string ProjectUrl => GetAssemblyMetadata("PackageProjectUrl");


        /// <summary>
        /// Retrieves a custom attribute from the executing assembly by type.
        /// </summary>
        /// <typeparam name="T">Attribute type to search for.</typeparam>
        /// <returns>The found attribute instance, or <c>null</c> if not present.</returns>
        private static T GetAttribute<T>() where T : Attribute =>
            (T)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(T));

        /// <summary>
        /// Retrieves a specific <see cref="AssemblyMetadataAttribute"/> value by key.
        /// </summary>
        /// <param name="key">Metadata key to match.</param>
        /// <returns>The value associated with the key, or an empty string if not found.</returns>
        private static string GetAssemblyMetadata(string key) =>
            Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>() .FirstOrDefault(a => a.Key == key)?.Value ?? string.Empty;
        
        public static class UMFPath
        {
            #region Constructors
            static UMFPath()
            {
                // Four ".." levels are appended to the application base directory, and GetFullPath
                // collapses them into one absolute folder.
                string root = AppContext.BaseDirectory;

                int K = 4;
                IEnumerable<string> paths = new[] { root }.Concat(Enumerable.Repeat("..", K));

                string evvaNorHome = Path.GetFullPath(Path.Combine(paths.ToArray()));
                // Resolved reports whether that folder exists or could be created; a failure is
                // swallowed and gives false rather than throwing.
                bool TF = evvaNorHome.TryCreateFolderIfAbsent();
                if (TF)
                {
                    SetupPath(evvaNorHome);
                    Resolved = true;
                }
                else
                    Resolved = false;
            }
            #endregion

            #region Properties
            /// <summary>
            /// Read once in the static constructor and never changed afterwards.
            /// </summary>
            public static bool Resolved { get; }

            public static string Root1 { get; }
            #endregion

            #region Private methods
            private static void SetupPath(string root)
            {
            }
            #endregion
        }
    }

    #region Extension classes
    public static class PathExtensions
    {
        #region Public methods
        /// <summary>
        /// Gets the file with the specified extension in the folder.
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="extension"></param>
        /// <param name="searchOption"></param>
        /// <returns></returns>
        public static IEnumerable<string> SearchFiles(this string folder, string extension, SearchOption searchOption = SearchOption.AllDirectories)
        {
            // A missing or invalid folder yields an empty sequence rather than an exception.
            if (!IsExistingFolder(folder))
                return [];

            // Trailing backslashes are removed before the search; the extension argument is passed
            // as the search pattern.
            folder = folder.TrimEnd('\\');
            IEnumerable<string> result = Directory.GetFiles(folder, extension, searchOption);
            return result;
        }

        /// <summary>
        /// Validates whether the file path holds no invalid characters and creates its folder if absent
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static bool IsWritableFilePath(this string filePath)
            => filePath != null && filePath.Length > 0 &&
               Path.GetInvalidPathChars().All(c => !filePath.Contains(c)) &&
               Path.GetDirectoryName(filePath).TryCreateFolderIfAbsent();

        /// <summary>
        /// Returns true if folder exists.
        /// </summary>
        /// <param name="folder"></param>
        /// <returns></returns>
        public static bool IsExistingFolder(this string folder)
        {
            // Null, empty or invalid-character paths return false before touching the file system.
            if (folder == null || folder.Length == 0 || Path.GetInvalidPathChars().Any(c => folder.Contains(c)))
                return false;

            try
            {
                return Directory.Exists(folder);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Validation rejects restricted characters and creates the folder if absent
        /// </summary>
        /// <param name="folder"></param>
        /// <returns></returns>
        public static bool TryCreateFolderIfAbsent(this string folder)
        {
            // Returns true both when the folder already existed and when it was created; any
            // creation error returns false.
            if (folder == null || folder.Length == 0 || Path.GetInvalidPathChars().Any(c => folder.Contains(c)))
                return false;

            try
            {
                if (Directory.Exists(folder))
                    return true;

                Directory.CreateDirectory(folder);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Determines whether a file path leads into an existing file
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns>true if a file exists, false otherwise</returns>
        public static bool IsExistingFilePath(this string filePath)
        {
            if (filePath == null || filePath.Length == 0)
                return false;

            try
            {
                return File.Exists(filePath);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Converts a string to a URL.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="uri"></param>
        /// <returns></returns>
        public static bool AsValidURL(this string url, out Uri uri)
        {
            // Only strings starting with "http" are tried, so a bare host name gives false with
            // uri null.
            if (url == null || url.Length == 0 || !url.StartsWith("http"))
                uri = null;
            else
            {
                try
                {
                    uri = new Uri(url);
                }
                catch
                {
                    uri = null;
                }
            }

            return uri != null;
        }

        /// <summary>
        /// True if string can be converted to a URL.
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static bool IsValidUrl(this string url)
        {
            // Same rule as AsValidURL without returning the parsed Uri.
            if (url == null || url.Length == 0 || !url.StartsWith("http"))
                return false;

            try
            {
                Uri uri = new Uri(url);
            }
            catch
            {
                return false;
            }
            return true;
        }
        #endregion
    }
    #endregion


    /// <summary>
    /// Visualization settings relevant to colouring and visualization options relevant for cfd results.
    /// </summary>
    public class MapVisualizationSettings
    {
        #region Constructors
        public MapVisualizationSettings()
        {
            Gradient = DefaultGradient();
        }        
        #endregion

        #region Properties
        public Grasshopper.GUI.Gradient.GH_Gradient Gradient { get; set; }
        public double MinValue { get; set; }
        /// <summary>
        /// Default maximum is int.MaxValue, so until set the range is effectively open at the top.
        /// </summary>
        public double MaxValue { get; set; } = Int32.MaxValue;
        public Curve LegendBound { get; set; }
        public int LegendCount { get; set; } = 5;
        public bool LabelValues { get; set; }
        public string LegendTitle { get; set; } = "Legend";
        public double TitleFontScale { get; set; } = 1.0;
        public Interval LineWidthRange { get; set; } = new Interval(1, 10);
        public static Grasshopper.GUI.Gradient.GH_Gradient DefaultGradient()
        {
            // Both stops use one colour; only alpha changes, from 70 to 255, across the 0 to 1
            // range.
            Color color = Color.FromArgb(234, 38, 0);

            List<double> stops = [0.0, 1.0];

            var colours = new List<Color>()
            {
                Color.FromArgb(  70, color),
                Color.FromArgb( 255, color),
            };

            var grad = new Grasshopper.GUI.Gradient.GH_Gradient(stops, colours);
            // Linear interpolation between the two stops.
            grad.Linear = true;
            return grad;
        }
        #endregion

    }

}
