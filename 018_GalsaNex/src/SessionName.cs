using System.Collections.Concurrent;
namespace GalsaNex; // shared through GlobalUsings

/// <summary>
/// The session name of a running GalsaNex instance, chosen in the Settings form.
///
/// <para>
/// Every instance owns the projects, result caches and downloads saved under its session name
/// (<c>AppPaths.SessionDir</c>), so two instances must not share one. The helpers keep both properties
/// for a single instance:
/// </para>
/// <list type="bullet">
///   <item><description>
///     <b>Shared by a document.</b> The Simple Wind document, its mesh/stl/profile editors and the
///     running Render job agree on one name, so re-entering an edit finds the mesh still on disk and
///     a render keeps working while the document changes.
///   </description></item>
///   <item><description>
///     <b>Private to the holder.</b> A second Control session on a document takes a fresh name instead
///     of the one the first holder uses, so it does not open into the same directory.
///   </description></item>
/// </list>
/// </summary>
public static class SessionName
{
    private static readonly ConcurrentDictionary<Guid, string> Names = new();
    /// <summary>
    /// Per document, the first owner recorded; later owners never replace it.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, Guid> ExclusiveOwners = new();

    /// <summary>
    /// Use the visible session name for a document. The first name adopted for a document stays; a later
    /// one does not replace it.
    /// </summary>
    /// <returns>The name in use after adoption, or the existing name (null if none) if the caller supplied an empty one.</returns>
    public static string? Adopt(Guid document, string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return Names.TryGetValue(document, out var existing) ? existing : null;

        // GetOrAdd makes the first trimmed name win, even under concurrent callers; a later name
        // is ignored and the stored one returned.
        return Names.GetOrAdd(document, name.Trim());
    }

    /// <summary>The session name this document shares. Stable for the document's lifetime.</summary>
    public static string Shared(Guid document)
        => Names.GetOrAdd(document, _ => RandomName.Generate());

    /// <summary>
    /// The document's shared name for its first claimant <paramref name="owner"/>; any other owner gets a
    /// fresh name of its own rather than opening the first one's case.
    /// </summary>
    public static string ClaimExclusive(Guid document, Guid owner)
        => ExclusiveOwners.GetOrAdd(document, owner) == owner
            ? Shared(document)
            : RandomName.Generate();

    /// <summary>
    /// Use <paramref name="name"/> as this document's own, recording <paramref name="owner"/> as its holder
    /// when none is recorded yet. The Exclusive counterpart of <see cref="Adopt"/>.
    /// </summary>
    public static void AdoptExclusive(Guid document, Guid owner, string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        // This records the owner only if none is recorded yet, so an earlier holder keeps the
        // claim.
        ExclusiveOwners.GetOrAdd(document, owner);
        Adopt(document, name);
    }

    /// <summary>Drop what was remembered for a document that has closed.</summary>
    public static void Forget(Guid document)
    {
        // Both maps are cleared, so a document reopened with the same Guid starts over with a new
        // name and a new owner.
        Names.TryRemove(document, out _);
        ExclusiveOwners.TryRemove(document, out _);
    }
}
