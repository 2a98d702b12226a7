using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Rhino;

namespace GUI
{
    /// <summary>
    /// A component's job off the UI thread: a banner line the component shows while it runs, a
    /// text log, timing and cancellation. The outcome comes back on the UI thread.
    /// </summary>
    public sealed class BackgroundRun
    {
        private readonly GH_Component _owner;
        private CancellationTokenSource _cts;

        // Banner and lines change on the worker and are read on the UI thread.
        private readonly object _gate = new();
        private string _banner;
        private List<string> _lines = new();

        public BackgroundRun(GH_Component owner) => _owner = owner;

        public bool Running { get; private set; }

        /// <summary>How long the last finished job took; null before the first one ends.</summary>
        public TimeSpan? Elapsed { get; private set; }

        /// <summary>The current banner text; null until one is set.</summary>
        public string Banner
        {
            get { lock (_gate) return _banner; }
        }

        /// <summary>Snapshot of the log, oldest line first.</summary>
        public IReadOnlyList<string> Lines
        {
            get { lock (_gate) return _lines.ToArray(); }
        }

        /// <summary>Clears the log for a new job and returns the writer of its lines.</summary>
        public Action<string> NewLog()
        {
            // A new list, so snapshots already handed out keep the old lines.
            lock (_gate) _lines = new List<string>();
            return Log;
        }

        public void Log(string line)
        {
            lock (_gate) _lines.Add(line);
        }

        /// <summary>
        /// Runs <paramref name="work"/> on a worker, then <paramref name="onFinished"/>(canceled,
        /// error) on the UI thread. A throw of OperationCanceledException counts as a cancel.
        /// </summary>
        public void Start(Action<CancellationToken> work, Action<bool, Exception> onFinished)
        {
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            Running = true;
            var clock = Stopwatch.StartNew();

            Task.Run(() => work(token), token).ContinueWith(t =>
            {
                clock.Stop();
                Elapsed = clock.Elapsed;
                Running = false;
                var (canceled, error) = Outcome(t);
                RhinoApp.InvokeOnUiThread((Action)(() => onFinished?.Invoke(canceled, error)));
            });
        }

        /// <summary>A finished task as (canceled, error): a throw of OperationCanceledException counts as a cancel.</summary>
        internal static (bool Canceled, Exception Error) Outcome(Task t)
        {
            if (!t.IsFaulted) return (t.IsCanceled, null);
            var ex = t.Exception?.Flatten().InnerException ?? t.Exception;
            return ex is OperationCanceledException ? (true, null) : (false, ex);
        }

        /// <summary>Asks the job to stop; nothing happens when none runs.</summary>
        public void Cancel()
        {
            var cts = _cts;
            if (cts == null) return;
            try { cts.Cancel(); } catch (ObjectDisposedException) { } catch (AggregateException) { }
        }

        /// <summary>Shows <paramref name="text"/> as the component's message while the job runs.</summary>
        public void SetBanner(string text)
        {
            lock (_gate)
            {
                // Unchanged text skips the redraw.
                if (text == _banner) return;
                _banner = text;
            }
            RhinoApp.InvokeOnUiThread((Action)(() =>
            {
                if (!Running) return;
                _owner.Message = text;
                _owner.OnDisplayExpired(false);
            }));
        }

        /// <summary>The banner as a text progress bar, e.g. "GRIB 1/4 ███░░░░░░░ 30%".</summary>
        public void SetProgress(string label, double fraction, int cells = ProgressBar.DefaultCells) =>
            SetBanner(ProgressBar.Text(label, fraction, cells));

        /// <summary>
        /// The banner for k of n, e.g. "PET 3/10 ███░░░░░░░ 30%". The cell count is required, so
        /// (label, 0, 10) still reads as a fraction and ten cells.
        /// </summary>
        public void SetProgress(string label, int done, int total, int cells) =>
            SetBanner(ProgressBar.Text(label, done, total, cells));

        /// <summary>42.3 s reads "42.3 s"; 75 s reads "1 min 15 s".</summary>
        public static string Time(TimeSpan t) =>
            t.TotalSeconds < 60
                ? $"{t.TotalSeconds:F1} s"
                : $"{(int)t.TotalMinutes} min {t.Seconds:D2} s";
    }
}
