namespace Radiance;

/// <summary>
/// Holds one built occlusion structure and rebuilds it only when a different triangle set
/// arrives. A single scene typically answers occlusion queries many times over, and
/// rebuilding a large tree for each of those answers costs more than the answer. Rebuilds
/// are keyed on the exact triangle content: a solid for a filtered selection is a brand-new
/// array every time, yet the cache still holds the right tree, whereas identity-keyed
/// caches rebuild forever.
///
/// The key hashes the array's bit patterns (<see cref="BitConverter.DoubleToInt64Bits"/>),
/// not its values, so a NaN coordinate hashes like any other. Single-threaded by contract:
/// parallel stages only ever share the finished, read-only structure.
/// </summary>
public sealed class ShadowBvhCache
{
    long _key;          // content hash of the triangle set the stored tree was built from
    int _count;         // coordinate count of that set, compared alongside the hash
    ShadowBvh _bvh;

    /// <summary>Trees actually built (cache misses) since this instance was created.</summary>
    public int Builds { get; private set; }

    /// <summary>Calls answered from the cached tree without building.</summary>
    public int Hits { get; private set; }

    /// <summary>
    /// The tree built from <paramref name="triangles"/> (flattened coordinates, nine per
    /// triangle), reusing the stored one whenever the content is unchanged. Rebuilds only
    /// on change, so calling this a hundred times during a drag costs one build.
    /// </summary>
    /// <param name="rebuilt">
    /// <see langword="true"/> if a new tree was built, <see langword="false"/> on a cache
    /// hit: callers that own a second cache keyed on the built tree evict on this.
    /// </param>
    /// <exception cref="ArgumentNullException"><paramref name="triangles"/> is <see langword="null"/>.</exception>
    public ShadowBvh Get(double[] triangles, out bool rebuilt)
    {
        if (triangles == null) throw new ArgumentNullException(nameof(triangles));

        // Two arrays that differ only in element order hash differently, so a reordered but
        // otherwise identical triangle set still rebuilds.
        long key = HashOf(triangles);
        // The length is compared with the hash so that a collision between sets of different sizes
        // cannot return a tree for the wrong triangles.
        if (_bvh != null && _count == triangles.Length && _key == key)
        {
            Hits++;
            rebuilt = false;
            return _bvh;
        }

        // The previous tree is replaced, not kept; only one triangle set is cached at a time, so
        // alternating between two sets rebuilds on every call.
        _bvh = new ShadowBvh(triangles);
        _key = key;
        _count = triangles.Length;
        Builds++;
        rebuilt = true;
        return _bvh;
    }

    /// <summary>
    /// Drops the held tree; a later <see cref="Get"/> rebuilds. The <see cref="Builds"/>
    /// and <see cref="Hits"/> counters are kept.
    /// </summary>
    public void Clear()
    {
        // Resetting the key and count as well keeps a zero-hash, zero-length input from matching a
        // stale entry; the null tree alone already forces a rebuild.
        _bvh = null;
        _key = 0;
        _count = 0;
    }

    /// <summary>
    /// FNV-1a-style hash over the bit patterns of the coordinates. One linear pass,
    /// cache-friendly, and deliberately not a cryptographic hash: the stakes are a wasted
    /// rebuild. Unchecked arithmetic keeps the multiplication wrapping on overflow.
    /// </summary>
    static long HashOf(double[] tri)
    {
        unchecked
        {
            long h = 1469598103934665603L;
            for (int i = 0; i < tri.Length; i++)
            {
                // Hashing bit patterns means 0.0 and -0.0 produce different keys and trigger a
                // rebuild even though they compare equal as values.
                long bits = BitConverter.DoubleToInt64Bits(tri[i]);
                h ^= bits;
                h *= 0x100000001b3L;
            }
            return h;
        }
    }
}
