/*
 * Turns a format string into ShareFormats flags and writes a validated pack to a folder. Write
 * first validates the pack, fills a missing date and adds the default tables, because every export
 * reads the pack after that. It then writes the pack-wide HTML and PDF files, followed by GLB,
 * GeoTIFF and PNG files for each layer under collision-free names. Each written path, any warnings
 * and a one-line summary are collected in a ShareWriteResult.
 */
#pragma warning disable CS1591
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace GalsaNex.Share
{
  /// <summary>
  /// What the writer produced, so the caller can say so.
  /// </summary>
  public sealed class ShareWriteResult
  {
    public List<string> Files { get; } = new List<string>();
    public List<string> Warnings { get; } = new List<string>();
    public string Summary { get; set; } = "";
  }

  /// <summary>
  /// Writes a <see cref="SharePack"/> as shareable files.
  /// </summary>
  public static class SharePackWriter
  {
    /// <summary>A single format or a comma/space list. Unknown tokens are an error, never silence.</summary>
    public static bool TryParseFormats(string text, out ShareFormats formats, out string error)
    {
      // Formats build up by OR, so repeated tokens do no harm. For example, ".GLB, tif" gives
      // Glb|GeoTiff.
      formats = ShareFormats.None;
      error = null;
      // Blank text selects every format.
      if (string.IsNullOrWhiteSpace(text)) { formats = ShareFormats.All; return true; }
      foreach (var raw in text.Split(new[] { ',', ';', ' ', '|', '+' }, StringSplitOptions.RemoveEmptyEntries))
      {
        switch (raw.Trim().TrimStart('.').ToLowerInvariant())
        {
          case "all": formats |= ShareFormats.All; break;
          case "htm":
          case "html":
          case "viewer": formats |= ShareFormats.Html; break;
          case "glb":
          case "gltf": formats |= ShareFormats.Glb; break;
          case "tif":
          case "tiff":
          case "geotiff": formats |= ShareFormats.GeoTiff; break;
          case "pdf": formats |= ShareFormats.Pdf; break;
          case "png": formats |= ShareFormats.Png; break;
          default:
            error = "'" + raw + "' is not a share format — use html, glb, tif, pdf, png or all.";
            // The first unknown token stops parsing, and the flags read so far stay in `formats`.
            return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Lists flags in a fixed order, so All expands to "html,glb,tif,pdf,png".
    /// </summary>
    public static string FormatList(ShareFormats f) => string.Join(",", new[] {
      (ShareFormats.Html, "html"), (ShareFormats.Glb, "glb"), (ShareFormats.GeoTiff, "tif"),
      (ShareFormats.Pdf, "pdf"), (ShareFormats.Png, "png") }
      .Where(p => f.HasFlag(p.Item1)).Select(p => p.Item2));

    /// <summary>Writes one pack into <paramref name="folder"/>, named after the title.</summary>
    public static ShareWriteResult Write(SharePack pack, string folder, ShareFormats formats,
      string fileStem = null, HtmlViewerOptions htmlOptions = null)
    {
      if (pack == null) throw new ArgumentNullException(nameof(pack));
      if (string.IsNullOrWhiteSpace(folder))
        throw new ArgumentException("An output folder is required.", nameof(folder));
      if (formats == ShareFormats.None)
        throw new ArgumentException("No format selected.", nameof(formats));

      // Validation runs before anything is changed or written, so an invalid pack leaves no files
      // behind.
      pack.Validate();
      // Changes the caller's pack: a blank Date becomes today's local date as yyyy-MM-dd.
      if (string.IsNullOrWhiteSpace(pack.Metadata.Date))
        pack.Metadata.Date = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

      // Default tables go in before any export reads the pack.
      ShareKpi.AddDefaultTables(pack);

      Directory.CreateDirectory(folder);
      string stem = Sanitize(string.IsNullOrWhiteSpace(fileStem) ? pack.Title : fileStem);
      // Each layer gets its own named file, so nothing overwrites anything.
      string PathFor(string suffix, string ext)
        => Path.Combine(folder, stem + (suffix.Length > 0 ? "_" + suffix : "") + ext);
      // PathFor reads `stem` each time it is called, so this fallback works only because it runs
      // before the first path is built.
      if (stem.Length == 0) stem = "galredor-share";

      var result = new ShareWriteResult();

      if (formats.HasFlag(ShareFormats.Html))
      {
        var path = PathFor("", ".html");
        File.WriteAllText(path, HtmlViewerWriter.Write(pack, htmlOptions), new UTF8Encoding(false));
        result.Files.Add(path);
      }
      if (formats.HasFlag(ShareFormats.Pdf))
      {
        var path = PathFor("", ".pdf");
        File.WriteAllBytes(path, GalsaNex.Share.SharePdf.Write(pack, null));
        result.Files.Add(path);
      }

      // The comparison ignores case, so "Speed" and "speed" cannot map to the same file on a
      // case-insensitive file system.
      var stems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (var layer in pack.Layers)
      {
        // Each file is named for the set and the layer, and never collides.
        string layerStem = Sanitize(string.IsNullOrEmpty(layer.Group) ? layer.Name : layer.Group + "_" + layer.Name);
        if (layerStem.Length == 0) layerStem = "layer";
        // Repeated stems get a counter: a second "Set-A_U" becomes "Set-A_U_2" and a third becomes
        // "Set-A_U_3".
        var unique = layerStem; int n = 2;
        while (!stems.Add(unique)) unique = layerStem + "_" + (n++);
        layerStem = unique;

        if (formats.HasFlag(ShareFormats.Glb))
        {
          var path = PathFor(layerStem, ".glb");
          File.WriteAllBytes(path, GlbWriter.Write(pack, layer));
          result.Files.Add(path);
        }
        if (formats.HasFlag(ShareFormats.GeoTiff))
        {
          var path = PathFor(layerStem, ".tif");
          // The returned info carries the encoded bytes and the number of filled pixels, which is
          // used for the warning below.
          var info = GeoTiffWriter.Write(pack, layer, null, 4096);
          File.WriteAllBytes(path, info.Bytes);
          result.Files.Add(path);
          if (info.FilledPixels == 0) result.Warnings.Add($"{layer.Name}: the GeoTIFF has no data pixels (every value was NoData).");
          // This warning is added once per write. The no-data warning starts with the layer name,
          // so it never matches this "GeoTIFF" prefix check.
          if (pack.Site == null
            && !result.Warnings.Any(w => w.StartsWith("GeoTIFF", StringComparison.Ordinal)))
            result.Warnings.Add("GeoTIFF without a site latitude/longitude: written in the local model frame (metres), so a GIS shows it to scale but not on the map. Give the site to get UTM.");
        }
        if (formats.HasFlag(ShareFormats.Png))
        {
          var path = PathFor(layerStem, ".png");
          // Each layer is rendered as a 1600 × 1000 panel and encoded as PNG.
          File.WriteAllBytes(path, PngWriter.Encode(ShareMap.RenderPanel(pack, layer, 1600, 1000)));
          result.Files.Add(path);
        }
      }
      // Only non-empty group names count as sets, and the set count appears only when there are
      // two or more.
      int sets = pack.Groups.Count(g => g.Length > 0);
      result.Summary = $"{pack.Layers.Count} layer(s){(sets > 1 ? $" in {sets} sets" : "")}, {pack.Context.Count} context mesh(es) → {result.Files.Count} file(s) ({FormatList(formats)}) in {folder}";
      return result;
    }

    /// <summary>
    /// A title made into something safe to put in a file name: no path separators, nothing a shell
    /// would have to quote.
    /// </summary>
    public static string Sanitize(string raw)
    {
      // Control characters are dropped, and every character other than a letter, digit, '.' or '_'
      // becomes '-'. Leading and trailing '.', '-' and '_' are then trimmed, runs of '-' are
      // collapsed and the result is cut to 80 characters. For example, "Wind study: Phase 2/3"
      // becomes "Wind-study-Phase-2-3".
      if (string.IsNullOrWhiteSpace(raw)) return "";
      var sb = new StringBuilder(raw.Length);
      foreach (char ch in raw.Trim())
      {
        if (char.IsControl(ch)) continue;
        sb.Append(char.IsLetterOrDigit(ch) || ch == '.' || ch == '_' ? ch : '-');
      }
      string s = sb.ToString().Trim('.', '-', '_');
      while (s.Contains("--", StringComparison.Ordinal)) s = s.Replace("--", "-", StringComparison.Ordinal);
      return s.Length > 80 ? s.Substring(0, 80) : s;
    }
  }
}
#pragma warning restore CS1591
