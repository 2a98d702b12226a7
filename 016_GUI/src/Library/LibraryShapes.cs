using System.Collections.Generic;

namespace GUI.Library;

/// <summary>A [lon, lat] coordinate pair.</summary>
public readonly record struct LibraryPoint(double Lon, double Lat);

/// <param name="Tones">Per-scheme tone index.</param>
public sealed record LibraryPin(double Lon, double Lat,
    string Label = "", bool Primary = false, int Tone = 0, string? Key = null,
    IReadOnlyList<int>? Tones = null)
{
    /// <summary> Palette tone for the active scheme: checks the per-scheme
    /// list first and falls back to the scheme-agnostic Tone.</summary>
    public int ToneIn(int scheme) =>
        Tones is not null && (uint)scheme < (uint)Tones.Count ? Tones[scheme] : Tone;
}

/// <summary>
/// Each tone pairs a Key with a Cyan value; pins index this list through ToneIn.
/// </summary>
public sealed record LibraryToneScheme(string Name, IReadOnlyList<(string Key, uint Cyan)> Tones);

/// <summary>
/// Hole marks a ring that cuts out of a fill; it defaults to false, so the ring is solid.
/// </summary>
public sealed record LibraryFill(IReadOnlyList<LibraryPoint> Points, bool Hole = false);

/// <summary>
/// Rank is stored as given and not checked against any range.
/// </summary>
public sealed record LibraryCountryLabel(string Name, double Lon, double Lat, int Rank, bool Primary = false);
