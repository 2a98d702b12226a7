/*
 * Reads the text of an ASCII VTK legacy polydata tracks file into one StreamlineTrack per
 * poly-line. Parse walks the tokens and acts on section keywords, collecting the POINTS
 * coordinates, the LINES index lists and the POINT_DATA arrays. ParseAttributes uses the shared
 * Tokenizer's one-token lookahead to stop at the first token that is not an attribute keyword,
 * leaving it for the main loop. Once every section is read, each line's indices pick its positions
 * and its per-point field tuples out of the shared arrays.
 */
using System.Globalization;

namespace GalsaNex
{
    /// <summary>
    /// One particle's path through the domain. <see cref="PointFields"/> holds
    /// the values sampled at each of the <see cref="Points"/>.
    /// </summary>
    public sealed class StreamlineTrack(
        IReadOnlyList<double[]> points,
        IReadOnlyDictionary<string, double[][]> pointFields)
    {
        /// <summary>Positions along the track, in the order of the VTK line.</summary>
        public IReadOnlyList<double[]> Points { get; } = points;

        /// <summary>Name → per-point value, one tuple per track point.</summary>
        public IReadOnlyDictionary<string, double[][]> PointFields { get; } = pointFields;

        /// <summary>Magnitude of the tracked <c>U</c> at each point. Null when <c>U</c> was not
        /// tracked.</summary>
        public double[]? Speeds()
        {
            // The speed is the Euclidean norm over however many components each tuple has, so a U
            // of (3, 4, 0) gives 5.
            if (!PointFields.TryGetValue("U", out double[][]? u))
                return null;
            double[] speeds = new double[u.Length];
            for (int i = 0; i < u.Length; i++)
            {
                double[] v = u[i];
                double sum = 0.0;
                foreach (double c in v)
                    sum += c * c;
                speeds[i] = Math.Sqrt(sum);
            }
            return speeds;
        }
    }

    /// <summary>
    /// Reads the streamlines functionObject's <c>tracks.vtk</c> — a VTK legacy
    /// polydata file. One line (poly-line) is one particle's streamline, and each
    /// point carries the field values the dict's <c>fields ( … )</c> line asked for.
    /// </summary>
    public static class StreamlineTracksVtk
    {
        public static IReadOnlyList<StreamlineTrack> ParseFile(string path) => Parse(File.ReadAllText(path));

        public static IReadOnlyList<StreamlineTrack> Parse(string text)
        {
            Tokenizer tok = new(text);

            double[][]? points = null;
            List<int[]> lines = [];
            Dictionary<string, double[][]> pointData = new(StringComparer.Ordinal);

            // Tokens matching no case, such as header words, ASCII, DATASET and POLYDATA, fall
            // through the switch and are skipped one at a time.
            for (string? token = tok.Next(); token != null; token = tok.Next())
            {
                switch (token)
                {
                    case "BINARY":
                        throw new NotSupportedException(
                            "Binary VTK tracks are not supported — write the streamlines dict without 'writeFormat binary'.");

                    // A POINTS section is a count, a data-type word, then three coordinates per
                    // point.
                    case "POINTS":
                    {
                        int n = tok.NextInt();
                        tok.Next(); // dataType: float / double, both parse as double
                        points = new double[n][];
                        for (int i = 0; i < n; i++)
                            points[i] = [tok.NextDouble(), tok.NextDouble(), tok.NextDouble()];
                        break;
                    }

                    // The second integer is the total number of integers in the block, per-cell
                    // counts included, so reading that many skips the block. For example, two
                    // cells of three points give 2 × (1 + 3) = 8.
                    case "VERTICES":
                    case "POLYGONS":
                    {
                        _ = tok.NextInt(); // cell count
                        int size = tok.NextInt();
                        for (int i = 0; i < size; i++)
                            tok.NextInt();
                        break;
                    }

                    // The second integer (the total size) is not used. Each line is instead read
                    // as its own point count followed by that many point indices.
                    case "LINES":
                    {
                        int lineCount = tok.NextInt();
                        _ = tok.NextInt();
                        for (int i = 0; i < lineCount; i++)
                        {
                            int n = tok.NextInt();
                            int[] idx = new int[n];
                            for (int j = 0; j < n; j++)
                                idx[j] = tok.NextInt();
                            lines.Add(idx);
                        }
                        break;
                    }

                    // The count is the number of points, so every attribute array here is read
                    // with one tuple per point.
                    case "POINT_DATA":
                    {
                        int n = tok.NextInt();
                        ParseAttributes(tok, n, pointData);
                        break;
                    }

                    case "CELL_DATA":
                    {
                        // Cell data is read past and discarded.
                        int n = tok.NextInt();
                        // Parsing into a throwaway dictionary only moves the tokenizer past the
                        // cell attributes.
                        ParseAttributes(tok, n, new Dictionary<string, double[][]>(StringComparer.Ordinal));
                        break;
                    }
                }
            }

            // A file with POINTS but no LINES gives an empty list rather than an error.
            if (points == null)
                throw new FormatException("Not a VTK polydata tracks file: no POINTS section.");

            // Pick every point-data array onto every line, in the order the lines list their indices.
            List<StreamlineTrack> tracks = new(lines.Count);
            // The indices address both the points array and each point-data array. A point shared
            // by two lines therefore hands both tracks the same double[] instance.
            foreach (int[] ix in lines)
            {
                double[][] pts = new double[ix.Length][];
                for (int k = 0; k < ix.Length; k++)
                    pts[k] = points[ix[k]];

                Dictionary<string, double[][]> fields = new(StringComparer.Ordinal);
                // A later array with the same name overwrites an earlier one, because
                // ParseAttributes stores each array with into[name] =.
                foreach ((string name, double[][] data) in pointData)
                {
                    double[][] sampled = new double[ix.Length][];
                    for (int k = 0; k < ix.Length; k++)
                        sampled[k] = data[ix[k]];
                    fields[name] = sampled;
                }
                tracks.Add(new StreamlineTrack(pts, fields));
            }
            return tracks;
        }

        private static void ParseAttributes(Tokenizer tok, int n, Dictionary<string, double[][]> into)
        {
            // Peek leaves any other token, or the null end-of-text, unconsumed, so the main loop
            // still sees the next section keyword.
            while (tok.Peek() is "FIELD" or "VECTORS" or "SCALARS")
            {
                switch (tok.Peek())
                {
                    case "VECTORS":
                    {
                        tok.Next();
                        string name = tok.Next()!;
                        tok.Next(); // dataType
                        into[name] = ReadTuples(tok, n, 3);
                        break;
                    }

                    case "SCALARS":
                    {
                        tok.Next();
                        string name = tok.Next()!;
                        tok.Next(); // dataType
                        // Optional component count, then an optional LOOKUP_TABLE line.
                        int comps = 1;
                        // A numeric token right after the data type is taken as the component
                        // count. For "SCALARS p float 3", each point reads three values. Without
                        // one, the count stays at 1.
                        if (int.TryParse(tok.Peek(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int declared))
                        {
                            comps = declared;
                            tok.Next();
                        }
                        if (tok.Peek() == "LOOKUP_TABLE")
                        {
                            tok.Next();
                            tok.Next(); // the table name
                        }
                        into[name] = ReadTuples(tok, n, comps);
                        break;
                    }

                    // Arrays in a FIELD block state their own component and tuple counts and do
                    // not use n.
                    case "FIELD":
                    {
                        tok.Next();
                        tok.Next(); // field name (the block's own name, not the arrays')
                        int arrays = tok.NextInt();
                        for (int i = 0; i < arrays; i++)
                        {
                            string name = tok.Next()!;
                            int comps = tok.NextInt();
                            int tuples = tok.NextInt();
                            tok.Next(); // dataType
                            into[name] = ReadTuples(tok, tuples, comps);
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Values are read row by row: with 2 tuples of 3 components, six numbers are read in the
        /// order t0c0, t0c1, t0c2, t1c0, and so on.
        /// </summary>
        private static double[][] ReadTuples(Tokenizer tok, int tuples, int comps)
        {
            double[][] data = new double[tuples][];
            for (int i = 0; i < tuples; i++)
            {
                data[i] = new double[comps];
                for (int c = 0; c < comps; c++)
                    data[i][c] = tok.NextDouble();
            }
            return data;
        }

        /// <summary>
        /// Splits the text on whitespace with one token of lookahead. Peek caches the next token in
        /// _peeked, and Next returns that cached token before advancing.
        /// </summary>
        private sealed class Tokenizer
        {
            private readonly string _s;
            private int _pos;
            private string? _peeked;

            public Tokenizer(string s) => _s = s;

            public string? Peek() => _peeked ?? (_peeked = Advance());

            public string? Next()
            {
                if (_peeked != null)
                {
                    string t = _peeked;
                    _peeked = null;
                    return t;
                }
                return Advance();
            }

            /// <summary>
            /// Invariant culture keeps numbers parsing the same in every locale. The end of the
            /// text becomes a FormatException instead of a null reaching int.Parse.
            /// </summary>
            public int NextInt() =>
                int.Parse(Next() ?? throw new FormatException("Unexpected end of VTK tracks file (expected an integer)."),
                          NumberStyles.Integer, CultureInfo.InvariantCulture);

            public double NextDouble() =>
                double.Parse(Next() ?? throw new FormatException("Unexpected end of VTK tracks file (expected a number)."),
                             NumberStyles.Float, CultureInfo.InvariantCulture);

            /// <summary>
            /// Returns null once only whitespace remains, and that null is what ends Parse's main
            /// loop.
            /// </summary>
            private string? Advance()
            {
                // Whitespace-split tokens.
                while (_pos < _s.Length && char.IsWhiteSpace(_s[_pos]))
                    _pos++;
                if (_pos >= _s.Length)
                    return null;
                int start = _pos;
                while (_pos < _s.Length && !char.IsWhiteSpace(_s[_pos]))
                    _pos++;
                return _s[start.._pos];
            }
        }
    }
}
