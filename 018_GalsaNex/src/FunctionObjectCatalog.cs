namespace GalsaNex;

using System.Collections.Concurrent;

/// <summary>
/// What an engine CAN compute on any case it opens —
/// <c>$FOAM_ETC/caseDicts/postProcessing</c>, one template file per function object.
/// </summary>
/// <remarks>
/// Each template is merged with the toolchain's own <c>functionObject</c> table, so an
/// object the table lists without a template still appears.
/// </remarks>
public static class FunctionObjectCatalog
{
    /// <summary>
    /// Names a template file on its own line ahead of its contents.
    /// </summary>
    public const string Marker = "@@GALREDOR_FO@@";

    /// <summary>
    /// Dumps every template under the toolchain's own catalog. <c>FOAM_ETC</c> is set by the
    /// toolchain's environment, so it needs no path of its own. One client round trip.
    /// </summary>
    public static string DumpTemplatesCommand() =>
        "for f in $(find -L \"$FOAM_ETC/caseDicts/postProcessing\" -type f 2>/dev/null); do " +
        "echo \"" + Marker + "$f\"; cat \"$f\"; " + ":; done";

    /// <summary>
    /// Splits a dump produced by <see cref="DumpTemplatesCommand"/> back into templates.
    /// </summary>
    public static IReadOnlyList<FunctionObjectTemplate> ParseTemplates(string output)
    {
        // A null or empty dump yields an empty list rather than failing, so a toolchain without
        // the directory simply contributes no templates.
        var result = new List<FunctionObjectTemplate>();
        if (string.IsNullOrEmpty(output)) return result;

        // Null until the first marker, so any shell noise printed before the first file is dropped
        // instead of forming a nameless template.
        string? path = null; // the marker line that opened the current file
        var body = new List<string>(); // its content

        void Flush()
        {
            // Also runs once before the first marker, where there is nothing yet to emit.
            if (path is null) return;
            var name = LastSegment(path);
            // For ".../postProcessing/forces/forces" this gives name "forces" and category
            // "forces"; for a file directly under postProcessing the category is "postProcessing".
            var category = LastSegment(Parent(path)); // postProcessing/<Category>/<Name>
            if (!string.IsNullOrEmpty(name))
                result.Add(FunctionObjectTemplate.Parse(name, category,
                    string.Join("\n", body)));
            // Cleared here because the same list is reused for every file in the dump.
            body.Clear();
        }

        // Normalising CRLF first keeps a stray carriage return out of both the marker path and the
        // body lines.
        foreach (var raw in output.Replace("\r\n", "\n").Split('\n'))
        {
            // The marker may follow other text on the same line, so it is searched for rather than
            // matched at the start of the line.
            var i = raw.IndexOf(Marker, StringComparison.Ordinal);
            if (i >= 0)
            {
                Flush();
                path = raw[(i + Marker.Length)..].Trim();
                continue;
            }
            if (path is not null) body.Add(raw);
        }
        Flush();
        return result;
    }

    /// <summary>
    /// Merges the templates with the toolchain's own <c>functionObject</c> table,
    /// selectability marked. What has no template but still appears in the table is taken
    /// from it as-is.
    /// </summary>
    public static IReadOnlyList<FunctionObjectEntry> Build(
        FoamToC toc, IReadOnlyList<FunctionObjectTemplate> templates)
    {
        var list = new List<FunctionObjectEntry>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var fromTemplate = new HashSet<string>(StringComparer.Ordinal);

        // Duplicate template names are possible; the first occurrence wins.
        foreach (var t in templates ?? [])
        {
            // A duplicate name is skipped before its type is recorded, so the later template
            // cannot hide a table entry either.
            if (!seen.Add(t.Name)) continue;
            if (!string.IsNullOrEmpty(t.Type)) fromTemplate.Add(t.Type);
            list.Add(new FunctionObjectEntry(
                t.Name, t.Type, t.Category, t.Description, t,
                string.IsNullOrEmpty(t.Type) ? null : toc?.IsSelectable(t.Type, "functionObject"),
                FunctionObjectReplay.For(t.Type)));
        }
        foreach (var name in toc?.Table("functionObject") ?? Array.Empty<string>())
        {
            // A table name is skipped when some template already declares that type, even under a
            // different template name, so no object is listed twice.
            if (fromTemplate.Contains(name) || !seen.Add(name)) continue;
            // No template, but the toolchain's own table lists the type, so it is selectable.
            list.Add(new FunctionObjectEntry(
                name, name, "type", string.Empty, null, true, FunctionObjectReplay.For(name)));
        }
        // Ordinal sort gives a stable order, with uppercase names ahead of lowercase ones.
        list.Sort(static (a, b) => string.Compare(a.Name, b.Name, StringComparison.Ordinal));
        return list;
    }

    // ------------------------------------------------------------------ wiring

    static readonly ConcurrentDictionary<string, IReadOnlyList<FunctionObjectEntry>> Cache =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Lists the engine's own function objects, or <c>[]</c> when the toolchain will
    /// not say. Cached per toolchain.
    /// </summary>
    public static IReadOnlyList<FunctionObjectEntry> Read(
        IOpenFoamEngine engine, EngineRunContext ctx, int timeoutMinutes = 5)
    {
        // Missing inputs return an empty list and are never cached.
        if (engine is null || ctx is null) return [];
        var key = FoamToCProbe.ToolchainKey(engine, ctx.Profile);
        // The cache key depends only on the toolchain, so libraries loaded by a later case's
        // controlDict do not change a list that is already cached.
        if (Cache.TryGetValue(key, out var hit)) return hit;

        // Read with the libraries the case's own controlDict loads.
        var toc = FoamToCProbe.Read(engine, ctx, FoamToCProbe.LibsFromControlDict(ctx.CaseDir),
            timeoutMinutes);
        IReadOnlyList<FunctionObjectTemplate> templates;
        try
        {
            // Any failure of the dump is swallowed, leaving only the table entries.
            var output = engine.RunHeadless(ctx, [DumpTemplatesCommand()], timeoutMinutes);
            templates = ParseTemplates(output);
        }
        catch { templates = Array.Empty<FunctionObjectTemplate>(); }

        var entries = Build(toc, templates);
        // An empty result is not cached, so a toolchain that gave no answer is asked again on the
        // next call.
        if (entries.Count > 0) Cache[key] = entries;
        return entries;
    }

    /// <summary>Synchronous read of the cache — for views already painting from it.</summary>
    public static IReadOnlyList<FunctionObjectEntry>? Cached(
        IOpenFoamEngine engine, OpenFoamInstallProfile profile) =>
        Cache.TryGetValue(FoamToCProbe.ToolchainKey(engine, profile), out var e) ? e : null;

    /// <summary>For tests that swap toolchain fixtures.</summary>
    public static void Clear() => Cache.Clear();

    static string LastSegment(string path)
    {
        if (string.IsNullOrEmpty(path)) return string.Empty;
        // Trailing slashes are removed first, so "a/b/" still gives "b".
        var trimmed = path.TrimEnd('/');
        var i = trimmed.LastIndexOf('/');
        return i < 0 ? trimmed : trimmed[(i + 1)..];
    }

    static string Parent(string path)
    {
        if (string.IsNullOrEmpty(path)) return string.Empty;
        var trimmed = path.TrimEnd('/');
        var i = trimmed.LastIndexOf('/');
        // A path with no slash, or one whose only slash is at index 0, has no parent and gives "".
        return i > 0 ? trimmed[..i] : string.Empty;
    }
}
