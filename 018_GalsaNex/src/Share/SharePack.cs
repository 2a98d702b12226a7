using System;
using System.Collections.Generic;
using System.Linq;

namespace GalsaNex.Share;

/// <summary>
/// One Share Pack: the site, its context, and any number of result layers.
/// </summary>
public sealed class SharePack
{
    /// <summary>Shown as the page title.</summary>
    public string Title { get; set; } = "GalreDor results";
    public ShareMetadata Metadata { get; set; } = new();

    public ShareSite Site { get; set; }
    public ShareWindRose WindRose { get; set; }
    public string ReportMarkdown { get; set; }

    /// <summary>The context meshes around the site.</summary>
    public List<ShareMesh> Context { get; set; } = new();

    /// <summary>Result layers, each in an optional group.</summary>
    public List<ShareLayer> Layers { get; set; } = new();

    /// <summary>
    /// The KPI summary tables, each matched to a layer by its name and group.
    /// </summary>
    public List<ShareKpiTable> Kpis { get; set; } = new();

    public SharePack() { }

    public void Validate()
    {
        // A pack with only context geometry is allowed, and so is one with only layers.
        if (Layers.Count == 0 && Context.Count == 0)
            throw new ArgumentException("A Share Pack needs at least one result layer or context mesh.");
        foreach (var layer in Layers) layer.Validate();
        foreach (var mesh in Context) mesh.Validate("context mesh");
    }

    /// <summary>Distinct groups, in first-seen order.</summary>
    public IReadOnlyList<string> Groups
        => Layers.Select(l => l.Group ?? "").Distinct(StringComparer.Ordinal).ToList();

    /// <summary>
    /// Every pair of groups whose layer sets overlap, as (base, variant) with base
    /// first in pack order. The unit of comparison is the shared layer name.
    /// </summary>
    public IReadOnlyList<(string Base, string Variant)> ComparableGroups()
    {
        var groups = Groups;
        var pairs = new List<(string, string)>();
        for (int i = 0; i < groups.Count; i++)
            for (int j = i + 1; j < groups.Count; j++)
            {
                // The set of layer names in the earlier group; a pair counts if any layer of the
                // later group shares a name with it.
                var a = Layers.Where(l => (l.Group ?? "") == groups[i])
                              .Select(l => l.Name).ToHashSet(StringComparer.Ordinal);
                if (Layers.Any(l => (l.Group ?? "") == groups[j] && a.Contains(l.Name)))
                    pairs.Add((groups[i], groups[j]));
            }
        return pairs;
    }
}
