using System.Linq;
using System.Text;

namespace GalsaNex
{
    /// <summary>
    /// A user-declared OpenFOAM function object, as written in controlDict's <c>functions{}</c>
    /// block — for example <c>minMaxTemp</c> or <c>probePlaneU</c>.
    ///
    /// A body that parses into a dictionary is kept as a <see cref="Foamonary"/> and re-serialised
    /// when written. A body containing a coded <c>#{ ... #}</c> block or an
    /// <c>#include</c>/<c>#calc</c>/<c>#codeStream</c> directive, or one the parser cannot turn into
    /// a dictionary, is shipped verbatim (<see cref="IsRaw"/>).
    /// </summary>
    public sealed class UserFunctionObject
    {
        private UserFunctionObject(string name, Foamonary body, string rawBody, string region)
        {
            // Only the name rules run here; no reserved list is passed, so any reserved geometry
            // name is accepted for a function object.
            UserExtrasNames.Validate(name);
            Name = name;
            Body = body;
            RawBody = rawBody;
            // A null region is stored as empty, so code reading Region never has to handle null.
            Region = region ?? string.Empty;
        }

        /// <summary>The function object's own name, e.g. <c>minMaxTemp</c>.</summary>
        public string Name { get; }

        /// <summary>
        /// The parsed body as a nested dictionary (<c>type volFieldValue;</c>, ...), or
        /// <c>null</c> when the body is shipped verbatim (<see cref="IsRaw"/>).
        /// </summary>
        public Foamonary Body { get; }

        /// <summary>
        /// The exact body text, trailing whitespace removed. Null for parsed bodies.
        /// </summary>
        public string RawBody { get; }

        /// <summary>
        /// The region the object applies to, written as its <c>region</c> entry unless the body
        /// already has one; empty when the object is not tied to a region.
        /// </summary>
        public string Region { get; }

        /// <summary>True when the body is shipped byte-for-byte rather than re-serialised.</summary>
        public bool IsRaw => Body == null;

        /// <summary>A copy of this object pinned to <paramref name="region"/>, without overriding
        /// one it already has.</summary>
        public UserFunctionObject WithRegion(string region)
        {
            // Returns this unchanged when no region is given or one is already set, so an existing
            // region is never overwritten.
            if (string.IsNullOrEmpty(region) || !string.IsNullOrEmpty(Region))
                return this;
            // The copy shares Body with the original; BodyForWrite deep-copies before it adds
            // region.
            return new UserFunctionObject(Name, Body, RawBody, region);
        }

        /// <summary>Builds a function object from an already-parsed body.</summary>
        public static UserFunctionObject FromFoamonary(string name, Foamonary body, string region = "")
        {
            if (body == null)
                throw new System.ArgumentNullException(nameof(body));
            return new UserFunctionObject(name, body, null, region);
        }

        /// <summary>Builds a function object from the text of its body.</summary>
        public static UserFunctionObject FromText(string name, string bodyText, string region = "")
        {
            // Whitespace-only text throws here rather than producing an empty function object.
            if (string.IsNullOrWhiteSpace(bodyText))
                throw new System.ArgumentException($"Function object '{name}' has an empty body.");

            // A body that contains any of these constructs cannot be re-serialised without changing
            // its meaning, so it is shipped exactly as written. This covers a coded function object's
            // #{ ... #} C++ block, whose newlines are significant, and any #include/#calc/#codeStream
            // line.
            if (NeedsVerbatim(bodyText))
                return new UserFunctionObject(name, null, bodyText.TrimEnd(), region);

            // A body the parser cannot turn into a dictionary is shipped verbatim as well.
            string[] lines = bodyText.Replace("\r\n", "\n").Split('\n');
            // Line endings are normalised to \n before parsing, so CRLF and LF text parse the same
            // way.
            Foamonary parsed = Util.ParseOFDictionaryNew(lines);
            // A parse that returns null or an empty dictionary falls back to verbatim, so the text
            // is kept instead of lost.
            if (parsed == null || parsed.Count() == 0)
                return new UserFunctionObject(name, null, bodyText.TrimEnd(), region);

            return new UserFunctionObject(name, parsed, null, region);
        }

        /// <summary>
        /// True when <paramref name="bodyText"/> must be shipped verbatim: it contains a coded
        /// function object's <c>#{ ... #}</c> C++ block or an <c>#include</c> / <c>#calc</c> /
        /// <c>#codeStream</c> directive.
        /// </summary>
        public static bool NeedsVerbatim(string bodyText)
        {
            // This is a plain substring test, so the directives inside comments or strings also
            // force verbatim.
            return bodyText != null &&
                   (bodyText.Contains("#{") || bodyText.Contains("#}")
                    || bodyText.Contains("#include") || bodyText.Contains("#calc")
                    || bodyText.Contains("#codeStream"));
        }

        /// <summary>
        /// A fresh copy of the body for an <see cref="GalsaNex.Entry"/> into controlDict's
        /// <c>functions{}</c> block, with the <c>region</c> entry added when the object has a region
        /// and the body does not name one.
        /// Returns null when the body was shipped verbatim (<see cref="IsRaw"/>).
        /// </summary>
        public Foamonary BodyForWrite()
        {
            // Verbatim objects have no tree; their text reaches the file through BlockText.
            if (Body == null)
                return null;

            // Works on a deep copy so the region added below never changes the stored Body.
            Foamonary copy = Util.DeserializeToFoamanary(Body);
            // The region goes in as an entry unless the body already declares one.
            if (!string.IsNullOrEmpty(Region) && !copy.ContainsKey("region"))
                copy.AddValue("region", Region);
            return copy;
        }

        /// <summary>
        /// The complete <c>name { ... }</c> block, with the body indented by four spaces; the block is
        /// headed by <paramref name="key"/> when one is given, by <see cref="Name"/> otherwise.
        /// Verbatim bodies keep their own text and get a leading <c>region</c> line when they need one.
        /// </summary>
        public string BlockText(string key = null)
        {
            string body;
            if (IsRaw)
            {
                // RawBody already has its trailing whitespace removed, so the closing brace lands
                // right after it.
                body = RawBody;
                if (!string.IsNullOrEmpty(Region) && !HasRegionKey(RawBody))
                    body = $"region          {Region};\n" + body;
            }
            else
            {
                StringBuilder builder = new StringBuilder();
                // The added region comes from BodyForWrite, so parsed and verbatim objects follow
                // the same region rule.
                Util.PrintOFDictionaryNew(BodyForWrite(), 0, false, ref builder, true);
                body = builder.ToString().TrimEnd();
            }

            // Every body line is indented by four spaces inside name { ... }; for example "type
            // probes;" becomes "    type probes;".
            return $"{key ?? Name}\n{{\n{ControlDictFunctions.Indent(body, "    ")}\n}}";
        }

        private static bool HasRegionKey(string body)
        {
            foreach (string raw in body.Replace("\r\n", "\n").Split('\n'))
            {
                // Match 'region' as a FULL token followed by a space or a tab.
                string trimmed = raw.TrimStart();
                // The length check plus a space or tab at index 6 rejects keys like "regionName"
                // and a bare "region" line with nothing after it.
                if (trimmed.StartsWith("region", System.StringComparison.Ordinal) &&
                    trimmed.Length > 6 &&
                    (trimmed[6] == ' ' || trimmed[6] == '\t'))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Shows the region only when one is set, and marks verbatim bodies.
        /// </summary>
        public override string ToString() => $"Function object '{Name}'{(string.IsNullOrEmpty(Region) ? "" : $" (region {Region})")}{(IsRaw ? " [verbatim]" : "")}";
    }
}
