using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Eto.Forms;
using Rhino;

namespace GUI
{
    /// <summary>
    /// Runs a long job and, while it runs, shows a small window with its title, the elapsed time
    /// (refreshed every <c>intervalMs</c>) and a Cancel button. The outcome comes back on the UI
    /// thread as (canceled, error). Where no window can open (no desktop), the job runs without it.
    /// </summary>
    public sealed class ProgressDialog
    {
        private readonly Func<CancellationTokenSource, Task> _work;
        private readonly string _title;
        private readonly Action<bool, Exception> _onFinished;
        private readonly double _intervalMs;
        private readonly CancellationTokenSource _cts = new();

        public ProgressDialog(Func<CancellationTokenSource, Task> work, string title,
                              Action<bool, Exception> onFinished, double intervalMs)
        {
            _work = work;
            _title = title;
            _onFinished = onFinished;
            _intervalMs = intervalMs;
        }

        public void Cancel()
        {
            try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        }

        public void Show()
        {
            var clock = Stopwatch.StartNew();
            Form window = null;
            UITimer timer = null;
            try
            {
                var elapsed = new Label { Text = "0 s" };
                var cancel = new Button { Text = "Cancel" };
                cancel.Click += (_, _) => Cancel();
                window = new Form
                {
                    Title = _title,
                    Resizable = false,
                    Content = new StackLayout { Padding = 12, Spacing = 8, Items = { elapsed, cancel } },
                };
                timer = new UITimer { Interval = Math.Max(0.05, _intervalMs / 1000.0) };
                timer.Elapsed += (_, _) => elapsed.Text = BackgroundRun.Time(clock.Elapsed);
                timer.Start();
                window.Show();
            }
            catch (Exception)
            {
                // No desktop to show a window on: the job runs all the same.
                window = null;
                timer = null;
            }

            Task task;
            try
            {
                task = _work(_cts) ?? Task.CompletedTask;
            }
            catch (Exception ex)
            {
                task = Task.FromException(ex);
            }

            task.ContinueWith(t =>
            {
                var (canceled, error) = BackgroundRun.Outcome(t);
                RhinoApp.InvokeOnUiThread((Action)(() =>
                {
                    try
                    {
                        timer?.Stop();
                        window?.Close();
                    }
                    catch (Exception)
                    {
                        // The window may already be gone.
                    }
                    _onFinished?.Invoke(canceled, error);
                }));
            });
        }
    }
}
