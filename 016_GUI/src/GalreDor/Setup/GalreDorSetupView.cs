/*
 * Shows the catalogue's capabilities as rows with per-option action buttons and keeps them current
 * while installs run. Rebuild throws away and recreates every row, recording each row's changing
 * controls in _rowControls by capability id. Update then changes only those controls, and it is
 * called from Row, Stop and each Tick. Tick runs every quarter second on the UI thread: it drains
 * each job's progress into the host log and calls Rebuild once any job has just finished.
 * Detection runs asynchronously and posts its completion back through
 * Application.Instance.AsyncInvoke, with _detect marking that a detection is in flight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Eto.Drawing;
using Eto.Forms;

namespace GalreDor.Setup;

/// <summary>
/// The setup window's content: a verdict band, one row per capability of the catalogue with its
/// state and actions, and a details pane. Installs run as <see cref="SetupJob"/>s; a timer drains
/// their progress on the UI thread. An option with engine terms asks
/// <see cref="LicenseAcknowledgementDialog"/> first; the batch action runs only what may run
/// unattended (<see cref="SetupBatch"/>).
/// </summary>
public sealed class GalreDorSetupView : Panel
{
    private readonly ISetupCatalog _catalog;
    private readonly ISetupHost _host;
    private readonly Label _verdictTitle = new() { Font = SystemFonts.Bold(14), Wrap = WrapMode.Word };
    private readonly Label _verdictSub = new() { Wrap = WrapMode.Word };
    private readonly Label _systemFact = new() { TextColor = Colors.Gray };
    private readonly Button _bulk = new();
    private readonly Button _recheck = new() { Text = "Re-check" };
    private readonly StackLayout _rows = new() { Orientation = Orientation.Vertical, HorizontalContentAlignment = HorizontalAlignment.Stretch, Spacing = 6 };
    private readonly TextArea _details = new() { ReadOnly = true, Wrap = true };
    /// <summary>
    /// Emptied and refilled by every Rebuild, so Update on an id with no current row does nothing.
    /// </summary>
    private readonly Dictionary<string, RowControls> _rowControls = new();
    private readonly UITimer _timer = new() { Interval = 0.25 };
    /// <summary>
    /// Non-null only between BeginDetect and its continuation; this is BeginDetect's re-entry guard
    /// and the reason Rebuild leaves the "Checking" line alone.
    /// </summary>
    private CancellationTokenSource? _detect;
    private string? _selectedId;
    /// <summary>
    /// Stays empty until the first detection completes, and ReadyVerdictSub receives it as given.
    /// </summary>
    private string _lastChecked = string.Empty;

    private sealed record RowControls(Label State, Label Status, ProgressBar Bar, Button Stop);

    public GalreDorSetupView(ISetupCatalog catalog, ISetupHost host)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        // A null host is not an error: lines then go to ConsoleSetupHost.Instance.
        _host = host ?? ConsoleSetupHost.Instance;
        _bulk.Click += (_, _) => StartBatch();
        _recheck.Click += (_, _) => BeginDetect();
        _timer.Elapsed += (_, _) => Tick();

        Padding = new Padding(12);
        Content = new StackLayout
        {
            Orientation = Orientation.Vertical,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Spacing = 8,
            Items =
            {
                new StackLayout
                {
                    Orientation = Orientation.Horizontal, Spacing = 8, VerticalContentAlignment = VerticalAlignment.Center,
                    Items = { new StackLayoutItem(new StackLayout { Items = { _verdictTitle, _verdictSub, _systemFact } }, true), _bulk, _recheck },
                },
                new StackLayoutItem(new Scrollable { Content = _rows, Border = BorderType.None }, true),
                new StackLayoutItem(_details) { Expand = false },
            },
        };
        // The details pane has a fixed height and does not expand, so the scrollable row list
        // takes the remaining space.
        _details.Height = 140;
        // Rows are drawn from the catalogue's current state before detection starts, and the
        // detection's continuation rebuilds them again.
        Rebuild();
        _timer.Start();
        BeginDetect();
    }

    /// <summary>Whether an install is still running; the window does not close on Escape then.</summary>
    public bool HasRunningJobs => _catalog.Capabilities.Any(c => c.Job is { IsFinished: false });

    /// <summary>Selects a capability (its details show below) and moves the keyboard focus to its row.</summary>
    public void FocusOn(string? capabilityId)
    {
        // An empty or unknown id leaves the selection and focus untouched.
        if (string.IsNullOrEmpty(capabilityId) || _catalog.Capabilities.All(c => c.Id != capabilityId))
        {
            return;
        }

        _selectedId = capabilityId;
        Rebuild();
        // Looked up after Rebuild, because Rebuild replaced every row's controls.
        if (_rowControls.TryGetValue(capabilityId, out var row))
        {
            row.State.Focus();
        }
    }

    /// <summary>Detects the machine again, unless a detection is already running.</summary>
    public void BeginDetect()
    {
        if (_detect is not null)
        {
            return;
        }

        // The local copy lets the continuation dispose exactly this source after clearing the
        // field.
        var cts = _detect = new CancellationTokenSource();
        _recheck.Enabled = false;
        _verdictSub.Text = "Checking this machine…";
        // ContinueWith runs whether detection succeeded, failed or was cancelled, and AsyncInvoke
        // moves the control updates onto the UI thread.
        _catalog.DetectHostAsync(cts.Token).ContinueWith(task => Application.Instance.AsyncInvoke(() =>
        {
            _detect = null;
            cts.Dispose();
            _recheck.Enabled = true;
            _lastChecked = DateTime.Now.ToString("HH:mm");
            // Only a faulted task carries an Exception, so a cancelled detection is not logged;
            // GetBaseException gives the innermost error rather than the aggregate.
            if (task.Exception is { } ex)
            {
                _host.Log("GalreDor setup: detection failed: " + ex.GetBaseException().Message);
            }

            Rebuild();
        }));
    }

    /// <summary>Stops the timer and any detection, then disposes the view. Running installs carry on.</summary>
    public void DetachAndDispose()
    {
        _timer.Stop();
        // A source that has already been disposed throws on Cancel, and that exception is
        // swallowed here.
        try { _detect?.Cancel(); } catch (ObjectDisposedException) { }
        _timer.Dispose();
        Dispose();
    }

    private void Rebuild()
    {
        var capabilities = _catalog.Capabilities;
        // Capabilities needing setup drive both the verdict sentence and the bulk label.
        var blocked = capabilities.Where(SetupBatch.NeedsSetup).ToList();
        var working = capabilities.Count(c => c.State == SetupState.Working);
        _verdictTitle.Text = SetupText.VerdictTitle(capabilities.Count, blocked.Count, working);
        // While a detection is running, the "Checking this machine…" text stays in place.
        if (_detect is null)
        {
            _verdictSub.Text = blocked.Count == 0
                ? SetupText.ReadyVerdictSub(capabilities.Count(c => c.State == SetupState.Ready), _lastChecked)
                : SetupText.BlockedSentence(blocked.Select(c => c.Title).ToList());
        }

        _systemFact.Text = SetupText.SystemFact(_catalog.Host.OsDescription, _catalog.Host.Architecture);
        var runnable = SetupBatch.Runnable(capabilities).Count;
        _bulk.Text = SetupText.BulkActionLabel(runnable, blocked.Count);
        // Hidden when SetupBatch finds nothing that can run unattended.
        _bulk.Visible = runnable > 0;

        _rows.Items.Clear();
        _rowControls.Clear();
        foreach (var capability in capabilities)
        {
            _rows.Items.Add(Row(capability));
        }

        ShowDetails();
    }

    private Control Row(ISetupCapability capability)
    {
        var title = new Label { Text = capability.Title, Font = SystemFonts.Bold() };
        var state = new Label { Text = capability.State.ToString(), Width = 90, TextColor = capability.State == SetupState.Ready ? Colors.Green : Colors.Gray };
        var status = new Label { Text = capability.State == SetupState.Ready ? string.Empty : capability.StateReason, Wrap = WrapMode.Word };
        // A 0 to 1000 scale, which gives Update's rounded fraction finer steps than percentages.
        var bar = new ProgressBar { MinValue = 0, MaxValue = 1000, Visible = false };
        var stop = new Button { Text = "Stop", Visible = false };
        stop.Click += (_, _) => Stop(capability);

        var actions = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach (var option in capability.Options)
        {
            var button = new Button
            {
                Text = SetupText.ActionVerb(option.Title, option.IsDestructive, !option.LicenseSatisfied),
                ToolTip = string.Join("\n", new[] { option.Title, option.Detail, option.Estimate, SetupText.TermHint(option.Title) }.Where(s => !string.IsNullOrEmpty(s))),
            };
            // Reasons are checked in order (disabled, missing prerequisite, too little disk) and
            // the first that applies wins; an option both disabled and lacking its prerequisite
            // shows only DisabledReason, while an empty string means the option can run.
            var reason = !option.Enabled ? option.DisabledReason
                : !SetupBatch.PrerequisiteReady(option, _catalog.Capabilities) ? "Needs " + TitleOf(option.RequiresCapabilityId) + " first."
                : option.WouldExhaust(_catalog.Host.FreeDiskBytes) ? "Not enough free disk space for " + option.Title + "."
                : string.Empty;
            // Every option in the row is also disabled while that capability has an unfinished
            // job.
            button.Enabled = reason.Length == 0 && capability.Job is not { IsFinished: false };
            if (reason.Length > 0)
            {
                // The blocking reason replaces the descriptive tooltip rather than adding to it.
                button.ToolTip = reason;
            }

            button.Click += (_, _) => Run(capability, option);
            actions.Items.Add(button);
        }

        actions.Items.Add(stop);
        var row = new StackLayout
        {
            Orientation = Orientation.Vertical,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Padding(8),
            BackgroundColor = capability.Id == _selectedId ? new Color(SystemColors.Highlight, 0.15f) : Colors.Transparent,
            Items =
            {
                new StackLayout
                {
                    Orientation = Orientation.Horizontal, Spacing = 10, VerticalContentAlignment = VerticalAlignment.Center,
                    Items = { state, new StackLayoutItem(new StackLayout { Items = { title, new Label { Text = capability.Subtitle, TextColor = Colors.Gray } } }, true), actions },
                },
                status,
                bar,
            },
        };
        // A click only refreshes the details pane; the highlight colour is set in Row, so it moves
        // on the next Rebuild.
        row.MouseDown += (_, _) => { _selectedId = capability.Id; ShowDetails(); };
        // Registered before Update, which finds the row through this dictionary.
        _rowControls[capability.Id] = new RowControls(state, status, bar, stop);
        Update(capability);
        return row;
    }

    /// <summary>
    /// An unknown id falls back to the raw id, and a null id to an empty string.
    /// </summary>
    private string TitleOf(string? id) => _catalog.Capabilities.FirstOrDefault(c => c.Id == id)?.Title ?? id ?? string.Empty;

    private void Run(ISetupCapability capability, SetupOption option)
    {
        // Checked again here because button states are only refreshed by Rebuild and may lag
        // behind the job.
        if (capability.Job is { IsFinished: false })
        {
            return;
        }

        // The destructive confirmation comes first and the licence dialog second; declining either
        // starts nothing.
        if (option.IsDestructive && MessageBox.Show(this, option.Detail, option.Title, MessageBoxButtons.OKCancel, MessageBoxType.Warning) != DialogResult.Ok)
        {
            return;
        }

        // The terms are the user's to accept: without the dialog's yes, nothing runs.
        if (!option.LicenseSatisfied && !LicenseAcknowledgementDialog.Ask(this, option.License!))
        {
            return;
        }

        var job = capability.Job = SetupJob.Start(capability.Id, option);
        // Start may return a job that has already finished, so its summary is logged in place of a
        // start line.
        _host.Log("GalreDor setup: " + (job.IsFinished ? job.Result?.Summary : option.Title + " started."));
        _selectedId = capability.Id;
        Rebuild();
    }

    private void StartBatch()
    {
        // SetupBatch chooses what to start; only the jobs it returns are logged.
        foreach (var job in SetupBatch.StartAll(_catalog.Capabilities))
        {
            _host.Log("GalreDor setup: " + job.OptionTitle + " started.");
        }

        Rebuild();
    }

    private void Stop(ISetupCapability capability)
    {
        if (capability.Job is not { IsFinished: false } job)
        {
            return;
        }

        // The option is matched to the job by title; when none matches, the pattern fails and the
        // cancel goes ahead.
        var option = capability.Options.FirstOrDefault(o => o.Title == job.OptionTitle);
        if (option is { Interruptible: false })
        {
            MessageBox.Show(this, SetupText.StopUnavailableReason(job.OptionTitle), "Cannot stop", MessageBoxType.Information);
            return;
        }

        job.Cancel();
        Update(capability);
    }

    private void Tick()
    {
        var finished = false;
        foreach (var capability in _catalog.Capabilities)
        {
            // Rows without a job still refresh their state text.
            if (capability.Job is not { } job)
            {
                Update(capability);
                continue;
            }

            // Every progress item queued since the last tick is taken at once, and items with
            // empty messages are not logged.
            foreach (var progress in job.DrainPending())
            {
                if (!string.IsNullOrEmpty(progress.Message))
                {
                    _host.Log(SetupText.ShortenDigests(progress.Message));
                }
            }

            // A visible bar means the last Update saw the job running, so a finish is logged on
            // the first tick after it; Update then hides the bar and the message is not repeated.
            if (job.IsFinished && _rowControls.TryGetValue(capability.Id, out var row) && row.Bar.Visible)
            {
                // Reported once: the row's bar is still showing from the run.
                _host.Log("GalreDor setup: " + (job.Result?.Summary ?? job.OptionTitle + " finished."));
                finished = true;
            }

            Update(capability);
        }

        // One Rebuild after the loop re-enables the finished rows' buttons and updates the
        // verdict.
        if (finished)
        {
            Rebuild();
        }
    }

    private void Update(ISetupCapability capability)
    {
        if (!_rowControls.TryGetValue(capability.Id, out var row))
        {
            return;
        }

        var job = capability.Job;
        var running = job is { IsFinished: false };
        row.State.Text = capability.State.ToString();
        row.Bar.Visible = running;
        row.Stop.Visible = running;
        if (running)
        {
            var latest = job!.Latest;
            // The bar turns indeterminate when there is no progress yet or the latest item has no
            // fraction.
            row.Bar.Indeterminate = latest is not { HasFraction: true };
            if (latest is { HasFraction: true })
            {
                row.Bar.Value = (int)Math.Round(InstallProgress.Span(0, 1000, latest.Fraction));
            }

            // Once a stop is requested, the stopping line (with time since the request) replaces
            // the progress message.
            row.Status.Text = job.CancellationRequested
                ? SetupText.StoppingLine(job.OptionTitle, job.SinceCancelRequested)
                : SetupText.ShortenDigests(latest?.Message ?? job.OptionTitle + "…");
        }
        else if (job?.Result is { } result)
        {
            row.Status.Text = result.Summary;
        }
    }

    private void ShowDetails()
    {
        // When nothing is selected or the id has vanished, the pane shows the machine summary
        // instead.
        var capability = _catalog.Capabilities.FirstOrDefault(c => c.Id == _selectedId);
        var lines = new List<string>();
        if (capability is null)
        {
            var host = _catalog.Host;
            // A negative memory figure is shown as zero, while negative free disk omits its line
            // entirely.
            lines.Add(host.ProcessorCount + " processors · " + InstallProgress.Bytes(Math.Max(0, host.TotalMemoryBytes)) + " memory");
            if (host.FreeDiskBytes >= 0) lines.Add(InstallProgress.Bytes(host.FreeDiskBytes) + " free disk");
            lines.Add(host.GpuDescription);
            lines.Add(host.ContainerDescription);
            if (!string.IsNullOrEmpty(host.WslDescription)) lines.Add(host.WslDescription);
            lines.AddRange(host.ActiveOverrides.Select(o => "Override: " + o));
        }
        else
        {
            lines.Add(capability.Title + ": " + capability.State + (string.IsNullOrEmpty(capability.StateReason) ? string.Empty : " — " + capability.StateReason));
            foreach (var item in SetupDiagnostics.Grouped(capability.Diagnostics))
            {
                // Group headers appear as they are, and their items are indented by two spaces.
                lines.Add(item.Header is null ? "  " + item.Line : item.Header);
            }

            if (capability.Job is { } job)
            {
                lines.Add(string.Empty);
                lines.AddRange(job.LogSnapshot());
                // The result's detail is added only when it is non-empty.
                if (job.Result is { Detail.Length: > 0 } result) lines.Add(result.Detail);
            }
        }

        // Null lines, such as a missing GPU description, are dropped before joining so they leave
        // no blank lines.
        _details.Text = SetupText.ShortenDigests(string.Join("\n", lines.Where(l => l is not null)));
    }
}
