using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;

namespace GUI.Library
{
    /// <summary>
    /// The library on top. A filterable grid of every catalog entry, with the fixed
    /// details for the highlighted one – its spec sheet for a climate, its rendered
    /// glyph for a shading mask – drawn below. This is a browser for a component's
    /// library rather than a panel stapled onto it: the component keeps its one job
    /// of handing back the picked entry, while the choosing is done at a size that
    /// can show many rows and a sheet at once.
    /// </summary>
    public sealed class LibraryBrowserDialog : Dialog<string>
    {
        private readonly ILibraryCatalog _catalog;
        private readonly GridView _grid;
        private readonly SearchBox _filter;

        // Exactly one of these is shown, the one the catalog describes itself with.
        private readonly SpecSheetDrawable _sheet;
        private readonly GlyphDrawable _glyph;
        private readonly IPsychrometricSource _source;
        private readonly PsychrometricDrawable _psychrometrics;
        private readonly WindRoseDrawable _windRose;
        private readonly WindSpeedDrawable _windSpeed;
        private readonly Panel _paneHost;
        private enum PaneView { Psychrometric, WindRose, WindSpeed }
        // The pane views, in the picker's order.
        private static readonly string[] ViewLabels =
            { "Psychrometric chart", "Wind rose", "Wind speed (Weibull)" };
        private PaneView _shown;
        private readonly TableLayout _header;
        private readonly Label _chartStatus;
        private readonly Button _loadChart;

        // Where the charts are written. Offered only for a catalog with psychrometric
        // data, so a library with no measured data carries none of it.
        private readonly Button _openExportFolder;
        private readonly string _exportFolder;
        private string _lastExport;
        private int _exportGeneration;
        // Shared pane page, and the filters that narrow a chart's own collection –
        // not the library's entries, so the grid's filter box is separate.
        private readonly DropDown _view;
        private readonly CheckBox _monthlyMeans;
        private readonly CheckBox _ashrae;
        private readonly Label _seasonLabel;
        private readonly DropDown _season;
        private readonly DropDown _dayPart;

        // Fetched hours, by station key. Switching back to a station already read
        // costs nothing.
        private readonly Dictionary<string, PsychrometricSeries> _hourly
            = new Dictionary<string, PsychrometricSeries>(StringComparer.OrdinalIgnoreCase);
        private CancellationTokenSource _loading;

        private readonly DropDown _colourBy;
        private readonly string _currentKey;
        private readonly Button _ok;
        private List<LibraryEntry> _visible = new List<LibraryEntry>();
        private int _sortColumn = -1;
        private bool _sortDescending;
        private LibraryEntry _shownEntry;

        /// <summary>
        /// The key the caller should seed, or <c>null</c> for Cancel.
        /// </summary>
        public static string Browse(ILibraryCatalog catalog, string currentKey)
        {
            if (catalog == null)
            {
                return null;
            }

            var owner = EtoHost.ResolveOwner();
            using (var dialog = new LibraryBrowserDialog(catalog, currentKey, owner))
            {
                return dialog.ShowModal(owner);
            }
        }

        private LibraryBrowserDialog(ILibraryCatalog catalog, string currentKey, Window owner)
        {
            _catalog = catalog;
            Title = catalog.Title;

            // Sized from the screen the owner is on, clamped to what it has left, so
            // the chart's right edge and the OK row stay on a low-resolution screen.
            // Measured in the client area, not Size, which includes the title bar and
            // borders.
            var area = ScreenFit.AvailableClientArea(owner);
            var frame = BrowserFit.ForScreen(area.Width, area.Height);
            ClientSize = new Size(frame.ClientWidth, frame.ClientHeight);
            MinimumSize = new Size(frame.MinWidth, frame.MinHeight);
            // How the chart and the header row above it split what the frame measured.
            // Kept with the frame it was derived from, not recomputed, so a drawable
            // meant for one shape is never handed another's size.
            var panes = BrowserFit.Panes(
                frame.ClientWidth, frame.ClientHeight, catalog.HasGlyphPane);
            Resizable = true;
            Padding = new Padding(12);
            _currentKey = currentKey;

            // A psychrometric catalog gets no spec sheet, so the pane host starts empty until a
            // chart is shown.
            _sheet = catalog.Psychrometrics == null ? new SpecSheetDrawable(catalog) : null;
            _glyph = catalog.HasGlyphPane ? new GlyphDrawable() : null;
            if (_glyph != null)
            {
                _glyph.Size = new Size(panes.GlyphWidth, panes.GlyphHeight);
                _glyph.PinClicked += key =>
                {
                    // Bring the pin's own mask to the top. A run can hold far more masks
                    // than the filter shows at once, so a pin is useless if it only
                    // recolours a row that is off screen.
                    if (_visible.FindIndex(en => string.Equals(en.Key, key, StringComparison.OrdinalIgnoreCase)) < 0)
                    {
                        // Setting the text raises TextChanged, which refills too; the explicit
                        // Refill makes sure _visible already holds the key before Select runs.
                        _filter.Text = "";
                        Refill();
                    }
                    Select(key);
                };
            }

            // Only for a catalog that supplies the equations and the hourly series: the
            // solar and terrain libraries have nothing psychrometric about them.
            _source = catalog.Psychrometrics;
            if (_source != null)
            {
                _psychrometrics = new PsychrometricDrawable();
                _windRose = new WindRoseDrawable();
                _windSpeed = new WindSpeedDrawable();
                _chartStatus = new Label { TextColor = SystemColors.DisabledText };
                _loadChart = new Button { Text = _source.FetchLabel, Visible = false };
                _loadChart.Click += (s, e) =>
                {
                    var entry = _grid.SelectedItem as LibraryEntry;
                    if (entry != null)
                    {
                        BeginLoad(entry);
                    }
                };
                _exportFolder = _source.ExportFolder ?? ChartExport.DefaultFolder;
                _openExportFolder = new Button
                {
                    Text = "Open folder",
                    // Names where the SVG/PNG pairs are written.
                    ToolTip = _exportFolder,
                };
                _openExportFolder.Click += (s, e) =>
                {
                    var error = ChartExport.OpenFolder(_exportFolder);
                    if (error != null)
                    {
                        _chartStatus.Text = "Could not open " + _exportFolder + ": " + error;
                    }
                };
                _view = new DropDown { Width = 176 };
                foreach (var label in ViewLabels)
                {
                    _view.Items.Add(label);
                }
                _view.SelectedIndex = 0;
                // Clamped because SelectedIndex is -1 while nothing is selected; the enum order
                // must match ViewLabels.
                _view.SelectedIndexChanged += (s, e) => ShowView((PaneView)Math.Max(0, _view.SelectedIndex));

                _monthlyMeans = new CheckBox { Text = "Monthly means" };
                _monthlyMeans.CheckedChanged += (s, e) => Rechart();
                _ashrae = new CheckBox { Text = "ASHRAE 55" };
                _ashrae.CheckedChanged += (s, e) => Rechart();

                _seasonLabel = new Label { Text = "Season", TextColor = SystemColors.DisabledText };
                _season = new DropDown { Width = 118 };
                foreach (var f in PsychrometricFilter.Seasons)
                {
                    _season.Items.Add(f.Label);
                }
                _season.SelectedIndex = 0;
                _season.SelectedIndexChanged += (s, e) => Rechart();
                _dayPart = new DropDown { Width = 132 };
                foreach (var f in PsychrometricFilter.Days)
                {
                    _dayPart.Items.Add(f.Label);
                }
                _dayPart.SelectedIndex = 0;
                _dayPart.SelectedIndexChanged += (s, e) => Rechart();
            }

            _paneHost = new Panel { Content = _sheet };

            // Glyph masks only: which tone scheme the glyph is coloured by.
            _colourBy = new DropDown { Visible = false, Width = 200 };
            _colourBy.SelectedIndexChanged += (s, e) =>
            {
                if (_glyph != null && _colourBy.SelectedIndex >= 0)
                {
                    _glyph.SchemeIndex = _colourBy.SelectedIndex;
                }
            };

            var header = new TableRow();
            if (_glyph != null)
            {
                header.Cells.Add(new TableCell(new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    Spacing = 6,
                    Items =
                    {
                        _glyph,
                        new StackLayoutItem(_colourBy, HorizontalAlignment.Center, false)
                    }
                }, false));
            }

            // With a chart source the pane sits above the view picker and the filters;
            // otherwise it stands alone.
            Control paneHost;
            if (_source != null)
            {
                paneHost = new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    Spacing = 6,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Items =
                    {
                        new StackLayoutItem(_paneHost, true),
                        new StackLayoutItem(new StackLayout
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            VerticalContentAlignment = VerticalAlignment.Top,
                            Items =
                            {
                                _view,
                                new StackLayoutItem(_chartStatus, expand: true),
                                _loadChart,
                                _openExportFolder
                            }
                        }, false),
                        new StackLayoutItem(new StackLayout
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            VerticalContentAlignment = VerticalAlignment.Top,
                            Items =
                            {
                                _seasonLabel,
                                _season,
                                _dayPart,
                                _monthlyMeans,
                                _ashrae,
                                // Keeps the boxes at their desired width.
                                new StackLayoutItem((Control)null, true)
                            }
                        }, false)
                    }
                };
            }
            else
            {
                paneHost = _paneHost;
            }

            header.Cells.Add(new TableCell(paneHost, true));

            // Fixed height: a drawable has no intrinsic size, so an auto row would
            // collapse it. FitPanes adjusts it as the dialog resizes.
            _header = new TableLayout
            {
                Spacing = new Size(12, 0),
                Height = panes.HeaderHeight,
                Rows = { header }
            };

            _filter = new SearchBox { PlaceholderText = "Filter " + catalog.Title.ToLowerInvariant() };
            _filter.TextChanged += (s, e) => Refill();

            _grid = new GridView { AllowMultipleSelection = false, ShowHeader = true, GridLines = GridLines.Horizontal };
            _grid.Columns.Add(new GridColumn
            {
                HeaderText = "Name", Sortable = true, Width = 220,
                DataCell = new TextBoxCell { Binding = Binding.Delegate<LibraryEntry, string>(en => en.DisplayName) }
            });
            _grid.Columns.Add(new GridColumn
            {
                HeaderText = catalog.GroupHeader, Sortable = true, Width = 110,
                DataCell = new TextBoxCell { Binding = Binding.Delegate<LibraryEntry, string>(en => en.Group ?? "") }
            });
            for (int i = 0; i < catalog.Columns.Count; i++)
            {
                // Formatted with the column's declared format.
                var column = catalog.Columns[i];
                int index = i;
                _grid.Columns.Add(new GridColumn
                {
                    HeaderText = LibraryFormat.Header(column), Sortable = true, Width = column.Width,
                    DataCell = new TextBoxCell
                    {
                        Binding = Binding.Delegate<LibraryEntry, string>(en => LibraryFormat.Cell(en.Cell(index), column.Format)),
                        TextAlignment = TextAlignment.Right
                    }
                });
            }
            _grid.ColumnHeaderClick += (s, e) => Sort(_grid.Columns.IndexOf(e.Column));
            _grid.SelectionChanged += (s, e) => ShowCard(_grid.SelectedItem as LibraryEntry);
            _grid.CellDoubleClick += (s, e) => Accept();

            _ok = new Button { Text = "OK", Enabled = false };
            _ok.Click += (s, e) => Accept();
            var cancel = new Button { Text = "Cancel" };
            cancel.Click += (s, e) => Close(null);
            DefaultButton = _ok;
            AbortButton = cancel;

            Content = new TableLayout
            {
                Spacing = new Size(8, 10),
                Rows =
                {
                    new TableRow(_header),
                    new TableRow(_filter),
                    new TableRow(_grid) { ScaleHeight = true },
                    new TableRow(new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Items = { new StackLayoutItem(null, true), cancel, _ok }
                    })
                }
            };

            SizeChanged += (s, e) => FitPanes();
            Closed += (s, e) =>
            {
                // Closing cancels any pending fetch so its continuation does nothing once the
                // dialog is gone.
                _loading?.Cancel();
            };

            Refill();
            // The grid needs to be materialised before SelectedRow means anything, so
            // the seed cannot be a step in the constructor.
            LoadComplete += (s, e) => Application.Instance.AsyncInvoke(() => Select(currentKey));
        }

        /// <summary>
        /// Reshape both panes to the client area the dialog actually has. Run on every
        /// resize, because the panes are fixed-size and would otherwise keep the size
        /// the dialog opened at.
        /// </summary>
        private void FitPanes()
        {
            var size = ClientSize;
            // Resize can report an empty client area while minimised or being laid out; sizing
            // panes from it would give zero or negative sizes.
            if (size.Width <= 0 || size.Height <= 0)
            {
                return;
            }

            var frame = BrowserFit.Panes(size.Width, size.Height, _glyph != null);

            // Sizes are assigned only when they change, so repeated resize events with the same
            // size do not force a new layout pass.
            if (_header != null && _header.Height != frame.HeaderHeight)
            {
                _header.Height = frame.HeaderHeight;
            }

            if (_glyph != null)
            {
                var glyph = new Size(frame.GlyphWidth, frame.GlyphHeight);
                if (_glyph.Size != glyph)
                {
                    _glyph.Size = glyph;
                }
            }
        }

        /// <summary>
        /// Rebuild the list from the catalog and the filter, preserving the sort the
        /// user asked for so that typing does not throw it away round by round.
        /// </summary>
        private void Refill()
        {
            // A whitespace-only query counts as empty and shows every entry.
            var query = (_filter.Text ?? "").Trim();
            IEnumerable<LibraryEntry> source = _catalog.Entries;
            if (query.Length > 0)
            {
                source = source.Where(en => Matches(en, query));
            }
            _visible = source.ToList();
            ApplySort();
            _grid.DataStore = _visible;
            // A refill can drop the highlighted row; passing the grid's current selection,
            // possibly null, clears the card and disables OK.
            ShowCard(_grid.SelectedItem as LibraryEntry);
        }

        private static bool Matches(LibraryEntry en, string query)
        {
            var comparison = StringComparison.OrdinalIgnoreCase;
            // A null field counts as no match rather than failing the whole filter.
            return (en.Key?.IndexOf(query, comparison) ?? -1) >= 0
                || (en.DisplayName?.IndexOf(query, comparison) ?? -1) >= 0
                || (en.Group?.IndexOf(query, comparison) ?? -1) >= 0
                || (en.Note?.IndexOf(query, comparison) ?? -1) >= 0;
        }

        /// <summary>
        /// The rows are re-sorted here and the DataStore replaced wholesale.
        /// </summary>
        private void Sort(int gridColumn)
        {
            // Columns that IndexOf does not find come back as -1 and are ignored.
            if (gridColumn < 0)
            {
                return;
            }
            // Clicking the current sort column flips its direction; any other column starts
            // ascending.
            if (_sortColumn == gridColumn)
            {
                _sortDescending = !_sortDescending;
            }
            else
            {
                _sortColumn = gridColumn;
                _sortDescending = false;
            }

            var selected = _grid.SelectedItem as LibraryEntry;
            ApplySort();
            _grid.DataStore = _visible;
            // The selection survives a re-sort: the reader is comparing rows, not
            // starting over.
            if (selected != null)
            {
                // IndexOf gives -1 when the entry is absent, which clears the selection rather
                // than throwing.
                _grid.SelectedRow = _visible.IndexOf(selected);
            }
        }

        private void ApplySort()
        {
            if (_sortColumn < 0)
            {
                return;
            }
            Comparison<LibraryEntry> text = _sortColumn switch
            {
                0 => (a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase),
                1 => (a, b) => string.Compare(a.Group, b.Group, StringComparison.OrdinalIgnoreCase),
                // Compared as the declared type, not as its string.
                _ => (a, b) => CompareCells(a.Cell(_sortColumn - 2), b.Cell(_sortColumn - 2))
            };
            // The tie-break on entry position keeps "descending" from reordering the
            // rows a column cannot tell apart.
            var belneren = text;
            // Rows are paired with their position before sorting so that equal keys fall back to
            // catalog order; negating only the column comparison keeps that tie-break ascending in
            // both directions, so a descending sort never shuffles rows that compare equal.
            _visible = _visible.Select((en, i) => (en, i))
                .OrderBy(t => t, Comparer<(LibraryEntry, int)>.Create((x, y) =>
                {
                    // The captured comparison is fixed for this pass, but the direction is read
                    // from the field when the comparer runs, so a toggle must happen before
                    // ApplySort is called.
                    int c = belneren(x.Item1, y.Item1);
                    if (_sortDescending)
                    {
                        c = -c;
                    }
                    return c != 0 ? c : x.Item2.CompareTo(y.Item2);
                }))
                .Select(t => t.Item1)
                .ToList();
        }

        /// <summary>
        /// Cells of the same comparable type compare by their own order; anything
        /// else falls back to their text.
        /// </summary>
        private static int CompareCells(object a, object b)
        {
            // Both sides must share one runtime type, so an int and a double, or a value against
            // null, fall back to text comparison instead of throwing from CompareTo.
            if (a is IComparable comparable && b != null && a.GetType() == b.GetType())
            {
                return comparable.CompareTo(b);
            }
            // Null cells compare as null strings, which sort before any text.
            return string.Compare(a?.ToString(), b?.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        private void Select(string key)
        {
            // A blank key or one the filter hides falls back to the first visible row. An empty
            // list leaves the selection and card as they are.
            int index = string.IsNullOrWhiteSpace(key)
                ? -1
                : _visible.FindIndex(en => string.Equals(en.Key, key.Trim(), StringComparison.OrdinalIgnoreCase));
            // A current key the filter currently hides still opens on something true
            // to what the caller would be told – the first row – rather than blank.
            if (index < 0)
            {
                index = _visible.Count > 0 ? 0 : -1;
            }
            if (index < 0)
            {
                return;
            }
            _grid.SelectedRow = index;
            _grid.ScrollToRow(index);
            ShowCard(_visible[index]);
        }

        private void ShowCard(LibraryEntry en)
        {
            // The same row can be announced more than once; the work below runs only
            // when the highlighted entry actually changed.
            if (ReferenceEquals(_shownEntry, en))
            {
                return;
            }
            _shownEntry = en;
            // OK is enabled only with a row in view, and Accept also checks the selection, so
            // Cancel is the only way to close with null.
            _ok.Enabled = en != null;
            _sheet?.Show(en, _currentKey);
            if (_glyph != null)
            {
                _glyph.Show(en, en == null ? null : _catalog.GlyphFor(en));
                SyncColourBy();
            }
            ShowChart(en);
        }

        /// <summary>
        /// The chart for the highlighted station, from the hours already fetched or
        /// an explanation of why there are none. Kept apart from <see cref="ShowCard"/>
        /// so the spec sheet above is never held up by a chart that has not been asked
        /// for.
        /// </summary>
        private void ShowChart(LibraryEntry en)
        {
            if (_source == null)
            {
                return;
            }

            // Any fetch for the previously shown entry is abandoned before deciding what this one
            // needs; even a cache hit cancels it.
            _loading?.Cancel();
            _loading = null;

            if (en == null)
            {
                ShowSheet("");
                return;
            }

            // Keys are compared case-insensitively here as elsewhere in the dialog, so the same
            // station under another casing hits the cache.
            if (_hourly.TryGetValue(en.Key, out var cached))
            {
                ShowLoaded(en, cached);
                return;
            }

            var readiness = _source.Readiness(en);
            _loadChart.Text = _source.FetchLabel;
            _loadChart.Enabled = true;
            _loadChart.Visible = readiness == PsychrometricReadiness.Fetchable;
            // Anything not Unavailable is fetched at once, after the scrub delay. The button is
            // shown only for Fetchable, so it can bring back a station whose load failed.
            if (readiness != PsychrometricReadiness.Unavailable)
            {
                BeginLoad(en);
                return;
            }

            ShowSheet("Hourly data is unavailable for this station.");
        }

        private void ShowSheet(string status)
        {
            // Drawn for the grid's own selection rather than the entry passed to ShowChart, so a
            // null entry clears all three panes with generic titles.
            var entry = _grid.SelectedItem as LibraryEntry;
            var filter = CurrentFilter();
            _psychrometrics.Show(entry?.DisplayName ?? "Psychrometric chart", entry?.Group,
                PsychrometricChart.Empty(entry?.DisplayName ?? "", null, filter),
                "", entry?.Source, null);
            SyncOverlayBoxes();
            _windRose.Show(entry?.DisplayName ?? "Wind rose", entry?.Group,
                WindRose.Empty(entry?.DisplayName ?? "", filter), "",
                entry?.Source);
            _windSpeed.Show(entry?.DisplayName ?? "Wind speed", entry?.Group,
                WindSpeedDistribution.Empty(entry?.DisplayName ?? "", filter), "",
                entry?.Source);
            // Content is reassigned after every redraw so the host always shows the view the
            // picker names.
            _paneHost.Content = PaneFor(_shown);
            _chartStatus.Text = status ?? "";
        }

        private void ShowLoaded(LibraryEntry en, PsychrometricSeries series)
        {
            var filter = CurrentFilter();
            // The chart is rebuilt from the cached series on every filter or overlay change; only
            // the hours come from cache.
            var built = PsychrometricChart.Build(series, ClimateStrategies.Givoni, filter);
            var overlays = new PsychrometricOverlays(
                _monthlyMeans.Checked == true ? PsychrometricOverlays.Build(series, filter) : Array.Empty<MonthlyMean>(),
                _ashrae.Checked == true ? _source.ComfortZones(series) : Array.Empty<ComfortOverlay>());
            _psychrometrics.Show(en.DisplayName, en.Group, built,
                built.Hours == 0 ? "No hours in " + built.Filter.Label + "." : "",
                en.Source, overlays);
            SyncOverlayBoxes();
            // A file built before wind columns existed – or one whose header names
            // none this build knows – carries no wind data, and the toggle must
            // still switch panes without error while saying why there is nothing
            // to draw.
            var noWind = series.WindSpeed == null || series.WindSpeed.Count == 0
                ? "This file carries no wind columns."
                : "No wind hours in " + filter.Label + ".";
            var rose = WindRose.Build(series, filter);
            _windRose.Show(en.DisplayName, en.Group, rose, rose.Hours > 0 ? "" : noWind, en.Source);
            var distribution = WindSpeedDistribution.Build(series, filter);
            _windSpeed.Show(en.DisplayName, en.Group, distribution,
                distribution.Hours > 0 ? "" : noWind, en.Source);
            _paneHost.Content = PaneFor(_shown);
            _chartStatus.Text = "";
            // Loaded, so there is no "Load chart" left to show.
            _loadChart.Visible = false;
            AutoExport(en);
        }

        /// <summary>
        /// Writes the shown charts to the export folder, once per entry, filter and
        /// overlay choice, so that scrubbing from one station to the next leaves the
        /// charts of every station visited rather than only the last one.
        /// </summary>
        private void AutoExport(LibraryEntry en)
        {
            var filter = CurrentFilter();
            // The signature covers entry, filter label and both overlay boxes; the pane in view is
            // not part of it, so switching views never writes again.
            var signature = string.Join("|", en.Key, filter.Label, _monthlyMeans.Checked, _ashrae.Checked);
            if (signature == _lastExport)
            {
                return;
            }
            // The same row can be announced more than once for one change. Deferring
            // the export and checking the generation coalesces those into one.
            var generation = ++_exportGeneration;
            Application.Instance.AsyncInvoke(() =>
            {
                if (generation != _exportGeneration)
                {
                    return;
                }
                // The grid may have moved on in the time the delay took.
                var current = (_grid.SelectedItem as LibraryEntry)?.Key;
                if (current == null
                    || !string.Equals(current, en.Key, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                try
                {
                    // Each pane is exported only if it has hours to show, and the
                    // report names what was actually written.
                    var exported = new List<string>();
                    if (_psychrometrics.Chart is PsychrometricChart chart && chart.Hours > 0
                        && PsychrometricExport.Save(chart, _exportFolder, en.Key,
                            _psychrometrics.Overlays) != null)
                    {
                        exported.Add("psychrometric chart");
                    }
                    if (_windRose.Rose is WindRose rose && rose.Hours > 0
                        && WindRoseExport.Save(rose, _exportFolder, en.Key) != null)
                    {
                        exported.Add("wind rose");
                    }
                    if (_windSpeed.Distribution is WindSpeedDistribution distribution
                        && distribution.Hours > 0
                        && WindSpeedExport.Save(distribution, _exportFolder, en.Key) != null)
                    {
                        exported.Add("Weibull");
                    }
                    // Recorded even when no pane had hours or no file was written, so the same
                    // combination is not tried again until something changes; after a throw it is
                    // not recorded, and the next redraw tries again.
                    _lastExport = signature;
                    // An export report never overwrites a status that is already there, such as a
                    // load or an empty-filter message.
                    if (exported.Count > 0 && string.IsNullOrEmpty(_chartStatus.Text))
                    {
                        _chartStatus.Text = "Exported " + string.Join(", ", exported) +
                                            " (.svg + .png)";
                    }
                }
                catch (System.Exception ex)
                {
                    _chartStatus.Text = "Export failed: " + ex.Message;
                }
            });
        }

        private void ShowView(PaneView view)
        {
            _shown = view;
            if (_view.SelectedIndex != (int)view)
            {
                _view.SelectedIndex = (int)view;
            }
            _paneHost.Content = PaneFor(view);
            SyncOverlayBoxes();
        }

        /// <summary>
        /// Both overlays belong to the psychrometric chart alone – a wind rose or a
        /// Weibull curve has neither.
        /// </summary>
        private void SyncOverlayBoxes()
        {
            var psychro = _shown == PaneView.Psychrometric;
            _monthlyMeans.Visible = psychro;
            _ashrae.Visible = psychro;
        }

        private Control PaneFor(PaneView view) => view switch
        {
            PaneView.WindRose => (Control)_windRose,
            PaneView.WindSpeed => _windSpeed,
            _ => _psychrometrics
        };

        private PsychrometricFilter CurrentFilter()
        {
            // The null checks matter only before the drop-downs exist; Pick falls back to the
            // first filter on -1 or an index out of range.
            var season = Pick(PsychrometricFilter.Seasons, _season?.SelectedIndex ?? 0);
            var day = Pick(PsychrometricFilter.Days, _dayPart?.SelectedIndex ?? 0);
            return PsychrometricFilter.Combine(season, day);
        }

        /// <summary>
        /// Assumes each filter list holds at least one entry; an empty list would throw here.
        /// </summary>
        private static PsychrometricFilter Pick(IReadOnlyList<PsychrometricFilter> filters, int index)
            => index >= 0 && index < filters.Count ? filters[index] : filters[0];

        private void Rechart()
        {
            if (_source == null)
            {
                return;
            }
            // Redrawn from the hours already in hand: a filter change is not a request
            // for a second copy of a file the dialog already holds.
            var entry = _grid.SelectedItem as LibraryEntry;
            // With no cached hours, a filter change waits for the load in progress, which reads
            // the filter when it finishes.
            if (entry != null && _hourly.TryGetValue(entry.Key, out var cached))
            {
                ShowLoaded(entry, cached);
            }
        }

        private void BeginLoad(LibraryEntry en)
        {
            var cts = new CancellationTokenSource();
            _loading = cts;
            var key = en.Key;
            _loadChart.Enabled = false;
            _chartStatus.Text = "Reading hourly data…";

            var progress = new Progress<string>(message => Application.Instance.AsyncInvoke(() =>
            {
                // Progress messages from a superseded load are dropped so they cannot overwrite
                // the newer station's status.
                if (!cts.IsCancellationRequested)
                {
                    _chartStatus.Text = message;
                }
            }));

            // The fetch runs off the UI thread; every result is marshalled back through
            // AsyncInvoke before any control is touched.
            Task.Run(async () =>
            {
                try
                {
                    // Let a fast scrub settle before committing to the fetch: switching
                    // through the survey one arrow press at a time would otherwise pull
                    // every station's file whether the user stayed or not.
                    await Task.Delay(300, cts.Token);
                    return (series: _source.Load(en, progress, cts.Token), error: (string)null);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation returns a null series with no error; the continuation returns
                    // early on the cancelled token before that pair is read, so it produces no
                    // message.
                    return (series: (PsychrometricSeries)null, error: (string)null);
                }
                catch (Exception ex)
                {
                    return (series: (PsychrometricSeries)null, error: ex.Message);
                }
            }).ContinueWith(task => Application.Instance.AsyncInvoke(() =>
            {
                // Checked on the UI thread: ShowChart cancels the previous source before starting
                // another, so a stale completion is dropped here even if it finished in time.
                if (cts.IsCancellationRequested)
                {
                    return;
                }
                // Only if this station is still the one shown: the user may have moved
                // on while the file was downloading.
                var current = (_grid.SelectedItem as LibraryEntry)?.Key;
                // A second guard on the key, because a row can be left without cancelling the
                // load, for example when Refill clears the selection and the card does not change.
                if (current == null
                    || !string.Equals(current, key, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                _loadChart.Enabled = true;
                var (series, error) = task.Result;
                if (series == null)
                {
                    _loadChart.Visible = true;
                    ShowSheet(error == null ? "No hourly data available." : "Could not read the hours: " + error);
                    return;
                }
                // A small cache: cleared once it holds more than sixteen stations.
                if (_hourly.Count > 16)
                {
                    _hourly.Clear();
                }
                _hourly[key] = series;
                ShowLoaded(en, series);
            }));
        }

        private void SyncColourBy()
        {
            var schemes = _glyph?.ToneSchemes;
            // A single scheme has nothing to choose between, so the picker is hidden unless there
            // are two or more.
            bool any = schemes != null && schemes.Count > 1;
            if (any)
            {
                // Rebuild only when the names actually differ.
                var labels = schemes.Select(sc => "Colour by " + sc.Name).ToList();
                if (!_colourBy.Items.Select(i => i.Text).SequenceEqual(labels))
                {
                    _colourBy.Items.Clear();
                    foreach (var label in labels)
                    {
                        _colourBy.Items.Add(label);
                    }
                }
                // Clamped so a scheme index carried over from a glyph with more schemes still
                // selects a valid entry.
                int index = Math.Min(_glyph.SchemeIndex, schemes.Count - 1);
                if (_colourBy.SelectedIndex != index)
                {
                    _colourBy.SelectedIndex = index;
                }
            }
            _colourBy.Visible = any;
        }

        private void Accept()
        {
            if (_grid.SelectedItem is LibraryEntry en)
            {
                Close(en.Key);
            }
        }
    }
}
