using System.Globalization;
using System.Text;

namespace GalsaNex.Share;

/// <summary>
/// A small PDF 1.4 writer: pages of vector drawing and text in the standard Helvetica fonts
/// (WinAnsi encoding, so nothing is embedded), and RGB images as Flate-compressed XObjects.
/// </summary>
public sealed class PdfDocument
{
    // Objects 1-5 are fixed: catalog, page tree, the two fonts and the document information.
    readonly List<byte[]?> _objects = [null, null, null, null, null];
    readonly List<int> _pages = [];

    public PdfDocument(string title)
    {
        _objects[2] = Ascii("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        _objects[3] = Ascii("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");
        // The title as a UTF-16BE text string, so any script survives.
        _objects[4] = Ascii("<< /Title <FEFF" + Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(title ?? ""))
            + "> /Producer (GalreDor) >>");
    }

    int Add(byte[] body) { _objects.Add(body); return _objects.Count; }

    /// <summary>Stores <paramref name="raster"/> as an image; the name is what <see cref="PdfCanvas.Image"/> draws.</summary>
    public (string Name, int Object) AddImage(ShareRaster raster)
    {
        var data = PngWriter.Zlib(raster.Pixels);
        int id = Add(Stream($"/Type /XObject /Subtype /Image /Width {raster.Width} /Height {raster.Height} " +
            "/ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode", data));
        return ("Im" + id, id);
    }

    /// <summary>Adds <paramref name="canvas"/> as the next page, with the images it draws.</summary>
    public void AddPage(PdfCanvas canvas, IEnumerable<(string Name, int Object)>? images)
    {
        int contents = Add(Stream("", Encoding.Latin1.GetBytes(canvas.Content.ToString())));
        string xobjects = images == null ? "" :
            "/XObject << " + string.Concat(images.Select(i => $"/{i.Name} {i.Object} 0 R ")) + ">> ";
        _pages.Add(Add(Ascii($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {PdfCanvas.N(canvas.Width)} {PdfCanvas.N(canvas.Height)}] " +
            $"/Resources << /Font << /F1 3 0 R /F2 4 0 R >> {xobjects}>> /Contents {contents} 0 R >>")));
    }

    public byte[] ToBytes()
    {
        _objects[0] = Ascii("<< /Type /Catalog /Pages 2 0 R >>");
        _objects[1] = Ascii($"<< /Type /Pages /Kids [{string.Join(" ", _pages.Select(p => p + " 0 R"))}] /Count {_pages.Count} >>");
        using var ms = new MemoryStream();
        ms.Write(Ascii("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n"));
        var offsets = new List<long>();
        for (int i = 0; i < _objects.Count; i++)
        {
            offsets.Add(ms.Position);
            ms.Write(Ascii($"{i + 1} 0 obj\n"));
            ms.Write(_objects[i]!);
            ms.Write(Ascii("\nendobj\n"));
        }
        long xref = ms.Position;
        var sb = new StringBuilder($"xref\n0 {_objects.Count + 1}\n0000000000 65535 f \n");
        foreach (long o in offsets) sb.Append(o.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
        sb.Append($"trailer\n<< /Size {_objects.Count + 1} /Root 1 0 R /Info 5 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        ms.Write(Ascii(sb.ToString()));
        return ms.ToArray();
    }

    static byte[] Ascii(string s) => Encoding.Latin1.GetBytes(s);

    static byte[] Stream(string dict, byte[] data)
    {
        var head = Ascii($"<< {dict} /Length {data.Length} >>\nstream\n");
        return [.. head, .. data, .. Ascii("\nendstream")];
    }
}

/// <summary>
/// One page's drawing, in PDF points with the origin at the bottom left. Text positions are
/// baselines. Fill and stroke colours stay set until changed; text brings its own colour.
/// </summary>
public sealed class PdfCanvas
{
    public PdfCanvas(double width, double height) { Width = width; Height = height; }

    public double Width { get; }
    public double Height { get; }
    internal StringBuilder Content { get; } = new();

    internal static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    static string Rgb(ShareColor c) => $"{N(c.R / 255.0)} {N(c.G / 255.0)} {N(c.B / 255.0)}";

    public void Fill(ShareColor color) => Content.Append(Rgb(color)).Append(" rg\n");

    public void Stroke(ShareColor color, double width) => Content.Append($"{Rgb(color)} RG {N(width)} w\n");

    public void Line(double x0, double y0, double x1, double y1)
        => Content.Append($"{N(x0)} {N(y0)} m {N(x1)} {N(y1)} l S\n");

    public void Rect(double x, double y, double width, double height, bool fill, bool stroke)
        => Content.Append($"{N(x)} {N(y)} {N(width)} {N(height)} re {Paint(fill, stroke)}\n");

    /// <summary>A closed outline through <paramref name="points"/>.</summary>
    public void Polygon(IReadOnlyList<(double X, double Y)> points, bool fill, bool stroke)
    {
        if (points.Count < 2) return;
        for (int i = 0; i < points.Count; i++)
            Content.Append($"{N(points[i].X)} {N(points[i].Y)} {(i == 0 ? "m" : "l")} ");
        Content.Append("h ").Append(Paint(fill, stroke)).Append('\n');
    }

    static string Paint(bool fill, bool stroke) => fill && stroke ? "B" : fill ? "f" : stroke ? "S" : "n";

    /// <summary>Draws the image named <paramref name="name"/> into the given box.</summary>
    public void Image(string name, double x, double y, double width, double height)
        => Content.Append($"q {N(width)} 0 0 {N(height)} {N(x)} {N(y)} cm /{name} Do Q\n");

    /// <summary>One line of text with its baseline at <paramref name="y"/>; black unless coloured.</summary>
    public void Text(double x, double y, string text, double size, bool bold = false, ShareColor? color = null)
    {
        if (string.IsNullOrEmpty(text)) return;
        Content.Append($"q {Rgb(color ?? ShareColor.Black)} rg BT /{(bold ? "F2" : "F1")} {N(size)} Tf {N(x)} {N(y)} Td (")
            .Append(PdfText.Escape(text)).Append(") Tj ET Q\n");
    }

    /// <summary>
    /// Word-wrapped text within <paramref name="width"/>, the first baseline at <paramref name="y"/>
    /// and each next one <paramref name="size"/> × <paramref name="leading"/> lower. Returns the
    /// baseline below the last line.
    /// </summary>
    public double Paragraph(double x, double y, string text, double width, double size, bool bold,
        ShareColor? color, double leading)
    {
        string line = "";
        foreach (var word in (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string candidate = line.Length == 0 ? word : line + " " + word;
            if (line.Length > 0 && PdfText.Width(candidate, size, bold) > width)
            {
                Text(x, y, PdfText.Fit(line, width, size, bold), size, bold, color);
                y -= size * leading;
                candidate = word;
            }
            line = candidate;
        }
        if (line.Length > 0)
        {
            Text(x, y, PdfText.Fit(line, width, size, bold), size, bold, color);
            y -= size * leading;
        }
        return y;
    }
}

/// <summary>Text measure and encoding for the standard Helvetica fonts.</summary>
public static class PdfText
{
    // Advance widths (1/1000 em) of the Helvetica and Helvetica-Bold AFM metrics, ' ' to '~'.
    static readonly short[] Regular =
    [
        278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,
        556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,
        1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,
        667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556,
        333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,
        556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584,
    ];
    static readonly short[] Bold =
    [
        278, 333, 474, 556, 556, 889, 722, 238, 333, 333, 389, 584, 278, 333, 278, 278,
        556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 333, 333, 584, 584, 584, 611,
        975, 722, 722, 722, 722, 667, 611, 778, 722, 278, 556, 722, 611, 833, 722, 778,
        667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 333, 278, 333, 584, 556,
        333, 556, 611, 556, 611, 556, 333, 611, 611, 278, 278, 556, 278, 889, 611, 611,
        611, 611, 389, 556, 333, 611, 556, 778, 556, 556, 500, 389, 280, 389, 584,
    ];

    static readonly Encoding WinAnsi;

    static PdfText()
    {
        // Code page 1252 (WinAnsi) comes from the code-pages provider of the runtime.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        WinAnsi = Encoding.GetEncoding(1252);
    }

    /// <summary>The text as WinAnsi bytes; signs the font lacks become their ASCII forms or '?'.</summary>
    static byte[] Bytes(string text)
        => WinAnsi.GetBytes((text ?? "").Replace("≥", ">=").Replace("≤", "<=").Replace("→", "->"));

    /// <summary>Width of <paramref name="text"/> in points at <paramref name="size"/>.</summary>
    public static double Width(string text, double size, bool bold)
    {
        var widths = bold ? Bold : Regular;
        double units = 0;
        foreach (byte b in Bytes(text))
            units += b >= 32 && b <= 126 ? widths[b - 32] : b switch
            {
                0x85 or 0x97 => 1000,  // ellipsis, em dash
                0xB7 => 278,           // middle dot
                _ => 556,
            };
        return units * size / 1000;
    }

    /// <summary>The text, cut and ended with '…' where it is wider than <paramref name="width"/>.</summary>
    public static string Fit(string text, double width, double size, bool bold)
    {
        text ??= "";
        if (Width(text, size, bold) <= width) return text;
        for (int n = text.Length - 1; n > 0; n--)
        {
            string cut = text.Substring(0, n).TrimEnd() + "…";
            if (Width(cut, size, bold) <= width) return cut;
        }
        return "…";
    }

    /// <summary>The body of a PDF literal string for the text in WinAnsi bytes.</summary>
    internal static string Escape(string text)
    {
        var sb = new StringBuilder();
        foreach (byte b in Bytes(text))
        {
            if (b == '(' || b == ')' || b == '\\') sb.Append('\\').Append((char)b);
            else if (b < 32 || b > 126) sb.Append('\\').Append(Convert.ToString(b, 8).PadLeft(3, '0'));
            else sb.Append((char)b);
        }
        return sb.ToString();
    }
}
