using System;
using System.Collections.Generic;
using System.Threading;

namespace GUI.Library
{
    /// <summary>
    /// How a catalogue supplies psychrometric state points for an entry.
    /// FetchLabel is the button text; Load returns the series for one entry. ComfortZones
    /// are overlays drawn along with the curve; ExportFolder is null when this catalogue
    /// has no export.
    /// </summary>
    public interface IPsychrometricSource
    {
        /// <summary>
        /// Decides per entry whether the psychrometric features apply before Load is called.
        /// </summary>
        PsychrometricReadiness Readiness(LibraryEntry entry);
        string FetchLabel { get; }
        /// <summary>
        /// Progress may be null; the token lets a long load be cancelled.
        /// </summary>
        PsychrometricSeries Load(LibraryEntry entry, IProgress<string>? progress, CancellationToken token);
        /// <summary>
        /// No comfort overlays unless the catalogue supplies them.
        /// </summary>
        IReadOnlyList<ComfortOverlay> ComfortZones(PsychrometricSeries series) => [];

        string? ExportFolder => null;
    }
}
